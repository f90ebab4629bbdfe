/*
 * Registers one world-decoration prefab for each model in MagiaKraina4209SkalyRules.All, each
 * built from a GLB resource. Build runs once. It adds Polish and English names, calls Mats to
 * prepare the shared materials when graphics are available, and then calls One for each model. One
 * sorts the model's primitives by material role into a shadowed body mesh and a shadowless beam
 * mesh, and adds a collider, a point light, a spark effect and a LODGroup. The static materials
 * are written by Mats and then read by One, AddCrystals and ApplyDim, so Mats has to run before
 * One for anything to be visible. PlanZone adds planned groups to the Planned counter, but only
 * once On reports that the biome is active and at least one prefab was built.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Świecące skały i ule w Krainie Jotunów — rzadkie ozdoby z modeli GLB. Skała i liście to
    /// kopie materiałów kamienia gry, świetliste części = kamień z poświatą, snopy = kopia szkła
    /// gry crystal_window, iskry = kopia cząstek gry. Szansa na jedną grupę w strefie 64×64 m.
    /// </summary>
    internal static class MagiaKraina4209Skaly
    {
        /// <summary>
        /// The config section holding the spawn chance; the name says it is synchronised from the
        /// server.
        /// </summary>
        private const string Section = "15 - Świat (synchronizowane z serwera)";
        /// <summary>
        /// Stays null until Bind runs; Chance then falls back to 0.06.
        /// </summary>
        private static ConfigEntry<float> s_chance;
        /// <summary>
        /// Guards Build so that repeated calls do not register the same prefabs twice.
        /// </summary>
        private static bool s_built;
        /// <summary>
        /// When this is false, One still registers each prefab with its collider and hover text,
        /// but builds no meshes, lights or sparks.
        /// </summary>
        internal static bool Gfx;
        /// <summary>
        /// Counts the models that One registered; On needs at least one.
        /// </summary>
        internal static int Made;
        /// <summary>
        /// Running total of the groups that Plan reported for every zone passed to PlanZone.
        /// </summary>
        internal static int Planned;
        internal static int Dry;
        /// <summary>
        /// Shared materials created once by Mats. Any of them stays null when its game donor or
        /// base stone is missing, and One then skips or substitutes the parts that would use it.
        /// </summary>
        private static Material s_rock;
        private static Material s_leaf;
        private static Material s_glow;
        private static Material s_beam;
        private static Material s_beamSoft;
        private static Material s_beamDisc;
        private static Material s_beamTwo;
        private static Material s_glowSoft;
        private static Material s_ringSoft;
        private static MagiaGlb971.Prim s_crystal;
        /// <summary>
        /// A particle object inside a game prefab, found by Sparks; AddSparks instantiates a copy
        /// of it and never changes this object.
        /// </summary>
        private static GameObject s_sparks;
        private const float RockGloss = 0.08f;
        /// <summary>
        /// Cached point-light object and a flag set on the first lookup, so the prefab search runs
        /// only once even when it finds nothing.
        /// </summary>
        private static GameObject s_lightDonor;
        private static bool s_lightLooked;
        /// <summary>
        /// Created lazily by ApplyDim and shared by every renderer it dims.
        /// </summary>
        private static MaterialPropertyBlock s_dimBlock;
        /// <summary>
        /// Descriptions used only in the summary log written by Build.
        /// </summary>
        private static string s_rockSrc = "?";
        private static string s_sparkSrc = "?";

        /// <summary>
        /// Clamped to 0..1 even though the config entry already declares that range; for example,
        /// 1.5 becomes 1 and -0.2 becomes 0.
        /// </summary>
        internal static float Chance => s_chance == null ? 0.06f : Mathf.Clamp01(s_chance.Value);
        /// <summary>
        /// Requires the biome to be active, the Small206 rule to be on, a non-zero chance and at
        /// least one built prefab, so PlanZone plans nothing before Build has run or when every
        /// model failed.
        /// </summary>
        internal static bool On => MagiaKraina4178Biom.Active && MagiaKraina4178BiomRules.Small206
            && Chance > 0f && Made > 0;
        /// <summary>
        /// Should run before Build and PlanZone; otherwise Chance uses the 0.06 default.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                // The setting is marked admin-only through ConfigurationManagerAttributes; a
                // failed bind is logged and leaves s_chance null.
                s_chance = cfg.Bind(
                    Section, "KrainaSwiecaceSkalyV2", 0.06f,
                    new ConfigDescription(
                        "0.42.210 (było V1 = 0,12): szansa na jedną grupę (1–3) świecących skał i uli w strefie 64×64 m " +
                        "Krainy Jotunów. Tylko nowe strefy w światach ze znacznikiem 3, " +
                        "na suchym gruncie, nie przy rzekach. 0 = wyłączone.",
                        new AcceptableValueRange<float>(0f, 1f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Bind", e); }
        }

        internal static void Build()
        {
            // The flag is set before any work, so a step that throws part-way is not retried on a
            // later call.
            if (s_built) return;
            s_built = true;

            // On a server without graphics the materials and meshes are skipped; the prefabs are
            // still registered so that placement and the network agree.
            Gfx = !MagiaTeczoweMat960.NoGfx();
            try
            {
                // Collects every model's token into a Polish and an English table; if two models
                // share a token, the later model's text wins.
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>();
                var en = new Dictionary<string, string>();
                foreach (MagiaKraina4209SkalyRules.Model m in MagiaKraina4209SkalyRules.All)
                {
                    pl[m.Token] = m.Pl;
                    en[m.Token] = m.En;
                }

                loc.AddTranslation("Polish", pl);
                // The English table is built by EnglishTable from both dictionaries rather than
                // from en alone.
                loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Loc", e); }

            // Must come before the model loop, because One reads the materials that Mats sets.
            if (Gfx) Mats();
            // Each model is built inside its own try, so one failing model is logged and left out
            // of Made without stopping the others.
            foreach (MagiaKraina4209SkalyRules.Model m in MagiaKraina4209SkalyRules.All)
            {
                try
                {
                    if (One(m)) Made++;
                }
                catch (Exception e) { MagiaLog.Site("Kraina4209.Build " + m.Id, e); }
            }

            // Summary such as "3/4", with either the material and particle sources or, on a
            // graphics-less server, a note that meshes were skipped.
            MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4209] świecące skały i ule " +
                Made + "/" + MagiaKraina4209SkalyRules.All.Length +
                (Gfx ? ", kamień: " + s_rockSrc + ", snopy " +
                    (s_beam != null ? "crystal_window" : "BRAK") + ", cząstki " + s_sparkSrc
                    : "; serwer bez grafiki – bez siatek i materiałów") +
                "; szansa grupy w strefie " + Chance.ToString("0.00") + " (znacznik 3 i 4)");
        }

        // Jednolita tekstura 4×4 w jednym kolorze.
        private static Texture2D Solid(float r, float g, float b, string name)
        {
            // Four by four texels of one opaque colour, clamped at the edges so bilinear sampling
            // at the UV border does not wrap.
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            var c = new Color(r, g, b, 1f);
            Color[] px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = c;
            t.SetPixels(px);
            // No mipmaps are generated, and the pixel copy in CPU memory is released, so the
            // texture cannot be read or edited afterwards.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Order matters here: src is the base stone for the rock, leaf and glow materials, and
        /// s_beam is the base for every beam-derived material. If src is missing the method returns
        /// early and every material stays null.
        /// </summary>
        private static void Mats()
        {
            try
            {
                // Z returns the game stone material for the building role and writes its source
                // description into s_rockSrc, which is overwritten further down.
                Material src = MagiaMaterialyGry.Z(MagiaKraina4177.StoneSrc,
                    MagiaMaterialyGryRules.Rola.Budowla, out s_rockSrc);
                if (src == null)
                {
                    MagiaLog.Once("kraina4209.mat", "[Kraina 4209] brak materiału kamienia gry (" +
                        string.Join(", ", MagiaKraina4177.StoneSrc) + ") – świecące skały niewidoczne",
                        LogLevel.Error);
                    return;
                }

                string from;
                // A rock material taken from a game prefab is preferred and used as the shared
                // original without any change; only when none is found is a flat grey copy made.
                Material donor = GameRock(out from);
                string stoneDonor;
                // The textured Custom/Piece stone is preferred as the base for the flat copies;
                // without it, src is used.
                Material stone = GameStone(out stoneDonor) ?? src;
                s_rock = donor ?? FlatMat(stone, "MR4209_skala", MagiaKraina4209SkalyRules.RockFlat);
                s_leaf = FlatMat(stone, "MR4209_lisc", MagiaKraina4209SkalyRules.LeafFlat);
                s_rockSrc = donor != null
                    ? "materiał gry " + donor.name + " z " + from + " (shader " +
                        (donor.shader != null ? donor.shader.name : "?") + ", bez zmian)"
                    : "BRAK skały gry (" + string.Join(", ", MagiaKraina4209SkalyRules.RockDonors) + ") – zapas jednolity z " +
                        stone.name;
                if (donor == null)
                    MagiaLog.Once("kraina4209.rock", "[Kraina 4209] brak materiału skały gry (" +
                        string.Join(", ", MagiaKraina4209SkalyRules.RockDonors) + ") – skały jednolicie szare",
                        LogLevel.Error);

                // Level 0.9 scales the emission colour; ApplyDim later lowers it per renderer with
                // a property block.
                s_glow = Glow(src, "MR4209_blask", 0.9f);
                s_beam = Beam();
                s_beamSoft = SoftBeam(s_beam);
                s_beamDisc = DiscBeam(s_beam);
                CrystalMesh();
                // FadeMat takes alpha and emission strength: the two-sided beam uses 0.1 alpha and
                // 0.3 emission, the soft slit glow 0.55 and 0.6, and the ring 0.1 and 0.45.
                s_beamTwo = FadeMat(s_beam, "MR4215_snop_dwustronny", GradTex(
                    "MR4215_snop_dwustronny_grad", MagiaKraina4209SkalyRules.BeamFade, true), 0.1f, 0.3f);
                s_glowSoft = FadeMat(s_beam, "MR4215_szczelina_miekka", DiscTex(
                    "MR4215_szczelina_kolo", true), 0.55f, 0.6f);
                s_ringSoft = FadeMat(s_beam, "MR4215_krag_poswiata", GradTex("MR4215_krag_grad",
                    MagiaKraina4209SkalyRules.RingFade, true), 0.1f, 0.45f);
                s_sparks = Sparks();
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Mats", e); }
        }

        // Pierwszy materiał skały gry o dozwolonym shaderze spośród dawców.
        private static Material GameRock(out string from)
        {
            // Tries the donors in list order and returns the first MeshRenderer material whose
            // shader passes RockShaderOk. A donor that throws is logged and the next one is tried;
            // if nothing matches, from stays null and the result is null.
            from = null;
            foreach (string donor in MagiaKraina4209SkalyRules.RockDonors)
            {
                try
                {
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(donor);
                    if (prefab == null) continue;
                    foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material m = mr != null ? mr.sharedMaterial : null;
                        if (m == null || m.shader == null) continue;
                        if (!MagiaKraina4209SkalyRules.RockShaderOk(m.shader.name)) continue;
                        from = donor + "/" + mr.name;
                        return m;
                    }
                }
                catch (Exception e) { MagiaLog.Site("Kraina4209.GameRock " + donor, e); }
            }

            return null;
        }

        // Kopia skały z jednolitą teksturą koloru.
        private static Material FlatMat(Material src, string name, float[] c)
        {
            // The tint is white, so the solid texture alone sets the colour; c must hold at least
            // three components.
            Material m = RockMat(src, name, Color.white);
            m.mainTexture = Solid(c[0], c[1], c[2], name + "_kolor");
            return m;
        }

        // Materiał kamienia gry na shaderze Custom/Piece z teksturą główną.
        private static Material GameStone(out string name)
        {
            // Builds a name-to-material map that keeps the first material found under each name.
            // Pick then selects a name from StoneMats that passes the test: the Custom/Piece
            // shader with a non-null main texture. Any exception yields null and a null name.
            name = null;
            try
            {
                var byName = new Dictionary<string, Material>(StringComparer.Ordinal);
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m != null && !string.IsNullOrEmpty(m.name) && !byName.ContainsKey(m.name))
                        byName[m.name] = m;

                name = MagiaMenhirTex933Rules.Pick(MagiaMenhirTex933Rules.StoneMats, k =>
                    byName.TryGetValue(k, out Material m) && m.shader != null
                    && m.shader.name == "Custom/Piece"
                    && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null);
                return name != null ? byName[name] : null;
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.GameStone", e); name = null; return null; }
        }

        // Kopia materiału gry bez map normalnych, metaliczności, paralaksy i trójplanaru.
        private static Material RockMat(Material src, string name, Color col)
        {
            // Works on a copy, so the game's own material is untouched. Normal, metallic and
            // parallax maps are cleared and their keywords turned off, so only the main texture
            // and the colour drive the surface.
            var m = new Material(src) { name = name };
            MagiaPieceRipple937.Zero(m);
            MagiaWyglad954.Calm(m);
            if (m.HasProperty("_Color")) m.color = col;
            string[] cloud = { "_BumpMap", "_MetallicTex", "_MetallicGlossMap", "_ParallaxMap" };
            foreach (string p in cloud)
                if (m.HasProperty(p)) m.SetTexture(p, null);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Gloss is set to the low RockGloss of 0.08 and metallic to 0, so the rock reads as
            // matte stone.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", RockGloss);
            string[] floats = { "_TriplanarMap", "_UseTriplanar" };
            foreach (string p in floats)
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            foreach (string k in m.shaderKeywords)
                if (MagiaMenhirTex933Rules.IsTriplanarKeyword(k) || k == "_NORMALMAP"
                    || k == "_PARALLAXMAP" || k == "_METALLICGLOSSMAP")
                    m.DisableKeyword(k);
            // Resets tiling and offset so UVs map the texture one to one, whatever scaling the
            // source material carried.
            if (m.HasProperty("_MainTex"))
            {
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }

            return m;
        }

        // Świecący materiał: kopia kamienia z ciepłą poświatą.
        private static Material Glow(Material src, string name, float level)
        {
            // The albedo is a solid WarmDark texture and the emission a solid Warm texture
            // multiplied by level. For example, level 0.9 gives an emission colour of 0.9 white
            // over the Warm map.
            var m = new Material(src) { name = name };
            m.mainTexture = Solid(MagiaKraina4209SkalyRules.WarmDark[0],
                MagiaKraina4209SkalyRules.WarmDark[1], MagiaKraina4209SkalyRules.WarmDark[2],
                name + "_kolor");
            if (m.HasProperty("_Color")) m.color = Color.white;
            // The normal map is cleared so the emissive parts look flat and even.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", Solid(
                    MagiaKraina4209SkalyRules.Warm[0], MagiaKraina4209SkalyRules.Warm[1],
                    MagiaKraina4209SkalyRules.Warm[2], name + "_poswiata"));
                m.SetColor("_EmissionColor", Color.white * level);
                m.EnableKeyword("_EMISSION");
            }
            else
            {
                // Without an emission map the returned copy is only the dark warm albedo; this is
                // logged once.
                MagiaLog.Once("kraina4209.emit", "[Kraina 4209] materiał kamienia gry bez " +
                    "_EmissionMap – świecące części bez poświaty", LogLevel.Error);
            }

            return m;
        }

        // Snopy = kopia szkła gry crystal_window (crystal_wall_1x1/High), półprzezroczysta, addytywna.
        private static Material Beam()
        {
            // Looks in crystal_wall_1x1 for a child renderer named High and takes its first
            // material named crystal_window; the breaks stop at the first match. A failed prefab
            // lookup is logged and treated as a missing donor.
            GameObject donor = null;
            try { donor = PrefabManager.Instance.GetPrefab("crystal_wall_1x1"); }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Szklo", e); }
            Material glass = null;
            if (donor != null)
            {
                foreach (MeshRenderer mr in donor.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null || mr.name != "High" || mr.sharedMaterials == null) continue;
                    foreach (Material mt in mr.sharedMaterials)
                        if (mt != null && mt.name == "crystal_window") { glass = mt; break; }
                    if (glass != null) break;
                }
            }

            // Without the glass, null is returned, and SoftBeam, DiscBeam and FadeMat then also
            // return null, so One drops beam primitives whose materials are missing.
            if (glass == null)
            {
                MagiaLog.Once("kraina4209.beam", "[Kraina 4209] brak szkła gry crystal_window " +
                    "(crystal_wall_1x1/High) – snopy światła ukryte", LogLevel.Error);
                return null;
            }

            var m = new Material(glass) { name = "MR4209_snop" };
            // A white main texture lets the warm _Color with alpha 0.1 set both the tint and the
            // transparency.
            m.mainTexture = Solid(1f, 1f, 1f, "MR4209_snop_kolor");
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1], MagiaKraina4209SkalyRules.Warm[2], 0.1f));
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1], MagiaKraina4209SkalyRules.Warm[2]) * 0.45f);
                m.EnableKeyword("_EMISSION");
            }

            // In Unity's BlendMode enum, 5 is SrcAlpha and 1 is One, so each beam pixel adds its
            // colour scaled by its alpha. With depth writes off and the transparent queue of 3000,
            // overlapping beams brighten instead of hiding each other.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 5);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 1);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
            return m;
        }

        // Snop z pionowym gradientem przezroczystości.
        private static Material SoftBeam(Material beam)
        {
            if (beam == null) return null;
            // The copy replaces the flat texture with a 4×64 gradient whose alpha comes from
            // BeamFade at each row centre: row 0 samples 0.5/64 ≈ 0.008 and row 63 samples ≈
            // 0.992. The UV v set by BeamPrim picks the row.
            var m = new Material(beam) { name = "MR4213_snop_miekki" };
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { name = "MR4213_snop_gradient" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[256];
            for (int y = 0; y < 64; y++)
            {
                float t = MagiaKraina4209SkalyRules.BeamFade((y + 0.5f) / 64f);
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color(1f, 1f, 1f, t);
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // Emission is lowered from the glass copy's 0.45 to 0.35 so the faded beam does not
            // outshine its alpha.
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1], MagiaKraina4209SkalyRules.Warm[2]) * 0.35f);
            return m;
        }

        // Kopia prymitywu z nowym UV.
        private static MagiaGlb971.Prim Copy(MagiaGlb971.Prim p, Vector2[] uv)
        {
            // A shallow copy: every array except Uv is the same object as in p, so changing
            // positions or triangles in the copy would change the source too.
            return new MagiaGlb971.Prim { Mesh = p.Mesh, Node = p.Node, Material = p.Material,
                Pos = p.Pos, Nrm = p.Nrm, Uv = uv, Col = p.Col, Tris = p.Tris,
                T = p.T, S = p.S, R = p.R };
        }

        // Poświata: UV rzutowane prostopadle do najbardziej płaskiej osi — płaskie koło.
        private static MagiaGlb971.Prim DiscPrim(MagiaGlb971.Prim p)
        {
            // Returns null when there are fewer than three vertices or FlatAxis reports no axis,
            // and One then falls back to another material. Positions are transformed only to
            // measure them; the copy keeps the original local positions and transform.
            if (p == null || p.Pos == null || p.Pos.Length < 3) return null;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S);
            int n = p.Pos.Length;
            var wp = new Vector3[n];
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            for (int i = 0; i < n; i++)
            {
                wp[i] = mx.MultiplyPoint3x4(p.Pos[i]);
                lo = Vector3.Min(lo, wp[i]);
                hi = Vector3.Max(hi, wp[i]);
            }

            Vector3 size = hi - lo;
            int flat = MagiaKraina4209SkalyRules.FlatAxis(size.x, size.y, size.z);
            if (flat < 0) return null;
            // The two axes other than the flat one: flat 0 (x) projects onto y,z; flat 1 projects
            // onto x,z; flat 2 projects onto x,y.
            int a = flat == 0 ? 1 : 0, b = flat == 2 ? 1 : 2;
            // The 0.0001 floor avoids dividing by zero on a degenerate side. UVs then run from 0
            // to 1 across the bounding box, so a vertex halfway along axis a gets u = 0.5.
            float sa = Mathf.Max(0.0001f, size[a]), sb = Mathf.Max(0.0001f, size[b]);
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
                uv[i] = new Vector2((wp[i][a] - lo[a]) / sa, (wp[i][b] - lo[b]) / sb);
            return Copy(p, uv);
        }

        // Poświata okrągła: szkło z kołowym zanikiem przezroczystości.
        private static Material DiscBeam(Material beam)
        {
            // The texture coordinates go from -1 to 1 across the disc, and DiscFade receives the
            // distance from the centre. Pixel 0 has dx = 0.5/32·2−1 ≈ -0.969, and pixel 16 has dx
            // ≈ 0.031.
            if (beam == null) return null;
            var m = new Material(beam) { name = "MR4214_poswiata_okragla" };
            const int res = 32;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { name = "MR4214_poswiata_kolo" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = (x + 0.5f) / res * 2f - 1f;
                    float dy = (y + 0.5f) / res * 2f - 1f;
                    px[y * res + x] = new Color(1f, 1f, 1f,
                        MagiaKraina4209SkalyRules.DiscFade(Mathf.Sqrt(dx * dx + dy * dy)));
                }
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1], MagiaKraina4209SkalyRules.Warm[2]) * 0.35f);
            return m;
        }

        // UV rzutowane prostopadle do najcieńszej osi.
        private static MagiaGlb971.Prim ThinPrim(MagiaGlb971.Prim p)
        {
            // Same projection as DiscPrim, but the axis comes from ThinAxis; One uses it for soft
            // glow parts in the Snop mesh.
            if (p == null || p.Pos == null || p.Pos.Length < 3) return null;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S);
            int n = p.Pos.Length;
            var wp = new Vector3[n];
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            for (int i = 0; i < n; i++)
            {
                wp[i] = mx.MultiplyPoint3x4(p.Pos[i]);
                lo = Vector3.Min(lo, wp[i]);
                hi = Vector3.Max(hi, wp[i]);
            }

            Vector3 size = hi - lo;
            int thin = MagiaKraina4209SkalyRules.ThinAxis(size.x, size.y, size.z);
            if (thin < 0) return null;
            int a = thin == 0 ? 1 : 0, b = thin == 2 ? 1 : 2;
            float sa = Mathf.Max(0.0001f, size[a]), sb = Mathf.Max(0.0001f, size[b]);
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
                uv[i] = new Vector2((wp[i][a] - lo[a]) / sa, (wp[i][b] - lo[b]) / sb);
            return Copy(p, uv);
        }

        // Krąg: UV według wysokości.
        private static MagiaGlb971.Prim RingPrim(MagiaGlb971.Prim p)
        {
            // u is fixed at 0.5, and v is the normalised world height, so the RingFade gradient
            // runs bottom to top. For example, lo 0, hi 2 and a vertex at 0.5 give v 0.25. A span
            // under 0.01 returns null.
            if (p == null || p.Pos == null || p.Pos.Length < 3) return null;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S);
            int n = p.Pos.Length;
            var wy = new float[n];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                wy[i] = mx.MultiplyPoint3x4(p.Pos[i]).y;
                if (wy[i] < lo) lo = wy[i];
                if (wy[i] > hi) hi = wy[i];
            }

            if (hi - lo < 0.01f) return null;
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
                uv[i] = new Vector2(0.5f, (wy[i] - lo) / (hi - lo));
            return Copy(p, uv);
        }

        // Deterministyczne przesunięcie wierzchołków (seed z id modelu) i przeliczone normalne.
        private static MagiaGlb971.Prim JitterPrim(MagiaGlb971.Prim p, int seed, float amp)
        {
            // Returns p unchanged when triangles or positions are missing. Otherwise the positions
            // are baked into world space, so the returned primitive sets no T, R or S, and AddGlow
            // treats a zero scale as one.
            if (p == null || p.Pos == null || p.Tris == null || p.Pos.Length < 3) return p;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S);
            int n = p.Pos.Length;
            var wp = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 q = mx.MultiplyPoint3x4(p.Pos[i]);
                // The offset comes from Jitter, given the transformed position, the seed and the
                // amplitude chosen by JitterAmp from the model's size.
                MagiaKraina4209SkalyRules.Jitter(q.x, q.y, q.z, seed, amp,
                    out float dx, out float dy, out float dz);
                wp[i] = new Vector3(q.x + dx, q.y + dy, q.z + dz);
            }

            // Normalne: suma normalnych ścian, zwrot zgodny z pierwotną normalną.
            var nrm = new Vector3[n];
            // The cross products are left unnormalised, so larger faces weigh more in each vertex
            // normal. Triangles that point past the vertex array are skipped.
            for (int t = 0; t + 2 < p.Tris.Length; t += 3)
            {
                int a = p.Tris[t], b = p.Tris[t + 1], c = p.Tris[t + 2];
                if (a >= n || b >= n || c >= n) continue;
                Vector3 f = Vector3.Cross(wp[b] - wp[a], wp[c] - wp[a]);
                nrm[a] += f;
                nrm[b] += f;
                nrm[c] += f;
            }

            for (int i = 0; i < n; i++)
            {
                // A vertex that no triangle touches falls back to its transformed source normal,
                // or to up when the normals are missing or their count differs. The dot test turns
                // the new normal towards that reference.
                Vector3 c0 = p.Nrm != null && p.Nrm.Length == n
                    ? mx.MultiplyVector(p.Nrm[i]) : Vector3.up;
                nrm[i] = nrm[i].sqrMagnitude > 1e-12f ? nrm[i].normalized : c0.normalized;
                if (Vector3.Dot(nrm[i], c0) < 0f) nrm[i] = -nrm[i];
            }

            return new MagiaGlb971.Prim { Mesh = p.Mesh, Node = p.Node, Material = p.Material,
                Pos = wp, Nrm = nrm, Uv = p.Uv, Col = p.Col, Tris = p.Tris };
        }

        // Drobne kryształy na wybranych wierzchołkach skał, w materiale świecącym.
        private static void AddCrystals(MagiaKraina4209SkalyRules.Model m, List<MagiaGlb971.Prim> rocks,
            List<MagiaGlb971.Prim> body, List<Material> mats)
        {
            // Does nothing without the crystal mesh, the glow material or any rock. rocks holds
            // the primitives returned by JitterPrim, and their world positions and normals are
            // gathered into parallel lists.
            if (s_crystal == null || s_glow == null || rocks.Count == 0) return;
            var xs = new List<float>();
            var ys = new List<float>();
            var zs = new List<float>();
            var ny = new List<float>();
            var nrms = new List<Vector3>();
            foreach (MagiaGlb971.Prim r in rocks)
            {
                for (int i = 0; i < r.Pos.Length; i++)
                {
                    Vector3 nv = r.Nrm != null && r.Nrm.Length == r.Pos.Length ? r.Nrm[i] : Vector3.up;
                    xs.Add(r.Pos[i].x);
                    ys.Add(r.Pos[i].y);
                    zs.Add(r.Pos[i].z);
                    ny.Add(nv.y);
                    nrms.Add(nv);
                }
            }

            // PickSpots returns indices into these lists; the count comes from CrystalCount for
            // the model id, and 0.35 is passed on as given.
            int[] spots = MagiaKraina4209SkalyRules.PickSpots(xs.ToArray(), ys.ToArray(), zs.ToArray(),
                ny.ToArray(), MagiaKraina4209SkalyRules.CrystalCount(m.Id), 0.35f);
            Bounds cb = Bounds0(s_crystal);
            for (int i = 0; i < spots.Length; i++)
            {
                int k = spots[i];
                // m.Id[0] is a char, so its character code is added to the index; each model gets
                // a stable but different set of sizes.
                float s = MagiaKraina4209SkalyRules.CrystalScale(i + m.Id[0]);
                Vector3 n = nrms[k].normalized;
                // Tilts the crystal 60% of the way from upright towards the vertex normal, then
                // spins it about its own up axis. For i = 0 the spin is 37° plus 11 times the id's
                // first character code.
                Quaternion q = Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(Vector3.up, n, 0.6f))
                    * Quaternion.Euler(0f, 37f * (i + 1) + 11f * m.Id[0], 0f);
                // Moves the crystal's bottom centre onto the vertex and sinks it along the normal
                // by 30% of its scaled height. For example, a height of 1 and a scale of 0.2 sink
                // it by 0.06.
                Vector3 t = new Vector3(xs[k], ys[k], zs[k]) - n * (cb.size.y * s * 0.3f)
                    - q * new Vector3(cb.center.x, cb.min.y, cb.center.z) * s;
                body.Add(new MagiaGlb971.Prim { Mesh = s_crystal.Mesh, Node = "MR4215_krysztal",
                    Material = s_crystal.Material, Pos = s_crystal.Pos, Nrm = s_crystal.Nrm,
                    Uv = s_crystal.Uv, Col = s_crystal.Col, Tris = s_crystal.Tris,
                    T = t, R = q, S = Vector3.one * s });
                // One material is added per primitive, which keeps mats aligned with the body
                // primitive list for the submesh order.
                mats.Add(s_glow);
            }
        }

        // Kopia z odwróconą kolejnością trójkątów i normalnymi.
        private static MagiaGlb971.Prim Flip(MagiaGlb971.Prim p)
        {
            // Swapping the second and third index of each triangle reverses the winding; together
            // with the negated normals, the copy shows the back side of the same surface.
            if (p == null || p.Tris == null) return p;
            var tris = new int[p.Tris.Length];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                tris[t] = p.Tris[t];
                tris[t + 1] = p.Tris[t + 2];
                tris[t + 2] = p.Tris[t + 1];
            }

            Vector3[] nrm = null;
            if (p.Nrm != null)
            {
                nrm = new Vector3[p.Nrm.Length];
                for (int i = 0; i < nrm.Length; i++) nrm[i] = -p.Nrm[i];
            }

            return new MagiaGlb971.Prim { Mesh = p.Mesh, Node = p.Node, Material = p.Material,
                Pos = p.Pos, Nrm = nrm, Uv = p.Uv, Col = p.Col, Tris = tris,
                T = p.T, R = p.R, S = p.S };
        }

        // Rozszerza obwiednię świecących części o wierzchołki prymitywu.
        private static void AddGlow(ref bool any, ref Bounds gb, MagiaGlb971.Prim p)
        {
            // any tells whether gb holds real data: the first point replaces it, and later points
            // grow it. A zero scale is treated as one so that primitives baked by JitterPrim are
            // measured correctly.
            if (p == null || p.Pos == null) return;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S == Vector3.zero ? Vector3.one : p.S);
            foreach (Vector3 v in p.Pos)
            {
                Vector3 w = mx.MultiplyPoint3x4(v);
                if (!any)
                {
                    gb = new Bounds(w, Vector3.zero);
                    any = true;
                }
                else
                {
                    gb.Encapsulate(w);
                }
            }
        }

        // Punktowe światło z prefabu gry, szukane raz.
        private static GameObject LightDonor()
        {
            // The result, including null, is cached after the first call, so later prefabs reuse
            // the same donor without searching again.
            if (s_lightLooked) return s_lightDonor;
            s_lightLooked = true;
            foreach (string donor in MagiaKraina4209SkalyRules.LightDonors)
            {
                GameObject prefab = null;
                try { prefab = PrefabManager.Cache.GetPrefab<GameObject>(donor); }
                catch (Exception e) { MagiaLog.Site("Kraina4209.Swiatlo " + donor, e); }

                if (prefab == null) continue;
                // The first point light under the donors, in list order, wins. Its object is kept
                // as a template and copied by AddLight.
                foreach (Light lt in prefab.GetComponentsInChildren<Light>(true))
                {
                    if (lt == null || lt.type != LightType.Point) continue;
                    s_lightDonor = lt.gameObject;
                    MagiaRunicznaPlugin.Log?.LogInfo("[Kraina 4209] światło skał: kopia „" + lt.gameObject.name +
                        "” z " + donor + " (LightLod " + (lt.GetComponent<LightLod>() != null) +
                        ", LightFlicker " + (lt.GetComponent<LightFlicker>() != null) + ")");
                    return s_lightDonor;
                }
            }

            MagiaLog.Once("kraina4209.swiatlo", "[Kraina 4209] brak światła dawcy – nowe światło punktowe z LightLod",
                LogLevel.Warning);
            return null;
        }

        // Ciepłe światło punktowe nad świecącymi częściami, zasięg według rozmiaru bryły.
        private static void AddLight(GameObject go, Bounds glow, Bounds body)
        {
            try
            {
                GameObject donor = LightDonor();
                GameObject lg;
                if (donor != null)
                {
                    // The copy keeps only its Transform, Light, LightLod and LightFlicker; child
                    // objects and other components such as scripts or renderers are destroyed at
                    // once, before the prefab is registered.
                    lg = UnityEngine.Object.Instantiate(donor, go.transform, false);
                    for (int i = lg.transform.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.DestroyImmediate(lg.transform.GetChild(i).gameObject);
                    foreach (Component c in lg.GetComponents<Component>())
                        if (!(c is Transform) && !(c is Light) && !(c is LightLod) && !(c is LightFlicker))
                            UnityEngine.Object.DestroyImmediate(c);
                }
                else
                {
                    lg = new GameObject();
                    lg.transform.SetParent(go.transform, false);
                    lg.AddComponent<Light>();
                    lg.AddComponent<LightLod>();
                }

                lg.name = "MR4216_Swiatlo";
                lg.SetActive(true);
                // glow is in prefab-local space, so the light sits 0.3 above the centre of the
                // glowing parts, or above the whole body when there are none.
                lg.transform.localPosition = new Vector3(glow.center.x, glow.center.y + 0.3f, glow.center.z);
                lg.transform.localRotation = Quaternion.identity;
                lg.transform.localScale = Vector3.one;
                Light light = lg.GetComponent<Light>();
                light.type = LightType.Point;
                light.enabled = true;
                light.color = new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1], MagiaKraina4209SkalyRules.Warm[2]);
                // The range comes from LightRange applied to the largest side of the body bounds;
                // shadows are off and the intensity is fixed at 1.4.
                light.range = MagiaKraina4209SkalyRules.LightRange(
                    Mathf.Max(body.size.x, Mathf.Max(body.size.y, body.size.z)));
                light.intensity = 1.4f;
                light.shadows = LightShadows.None;
                // LightLod is added if the donor lacks it; light LOD is on at 45, and shadow LOD
                // is off.
                LightLod lod = lg.GetComponent<LightLod>() ?? lg.AddComponent<LightLod>();
                lod.m_lightLod = true;
                lod.m_lightDistance = 45f;
                lod.m_shadowLod = false;
                LightFlicker flicker = lg.GetComponent<LightFlicker>();
                if (flicker != null)
                {
                    // A small flicker, with no movement, no lifetime and no fade-in, so the copied
                    // light does not keep a lifetime value from its donor.
                    flicker.m_flickerIntensity = 0.04f;
                    flicker.m_movement = 0f;
                    flicker.m_ttl = 0f;
                    flicker.m_fadeInDuration = 0f;
                }
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.AddLight " + go.name, e); }
        }

        /// <summary>
        /// Measures the raw local positions without T, R or S; CrystalMesh guarantees at least one
        /// vertex before AddCrystals uses this.
        /// </summary>
        private static Bounds Bounds0(MagiaGlb971.Prim p)
        {
            var b = new Bounds(p.Pos[0], Vector3.zero);
            foreach (Vector3 v in p.Pos) b.Encapsulate(v);
            return b;
        }

        // Gradienty 64 px pionowo, ×4 w poziomie.
        private static Texture2D GradTex(string name, Func<float, float> f, bool rgb)
        {
            // With rgb true the colour channels carry the same fade as alpha. The texture is also
            // used as the emission map in FadeMat, so the glow dims along the gradient.
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[256];
            for (int y = 0; y < 64; y++)
            {
                float t = f((y + 0.5f) / 64f);
                float c = rgb ? t : 1f;
                for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color(c, c, c, t);
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        // 32×32 koło środkowe.
        private static Texture2D DiscTex(string name, bool rgb)
        {
            // Radial version of GradTex: t = DiscFade of the distance from the centre, written to
            // alpha and, with rgb, to the colour.
            const int res = 32;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = (x + 0.5f) / res * 2f - 1f;
                    float dy = (y + 0.5f) / res * 2f - 1f;
                    float t = MagiaKraina4209SkalyRules.DiscFade(Mathf.Sqrt(dx * dx + dy * dy));
                    float c = rgb ? t : 1f;
                    px[y * res + x] = new Color(c, c, c, t);
                }
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        // Szklany materiał z teksturą zaniku jako kolorem i emisją.
        private static Material FadeMat(Material beam, string name, Texture2D tex,
            float alpha, float emit)
        {
            // Null when there is no base beam. One texture drives both colour and emission, so the
            // alpha and the glow fade along the same shape.
            if (beam == null) return null;
            var m = new Material(beam) { name = name };
            m.mainTexture = tex;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTextureScale("_MainTex", Vector2.one);
                m.SetTextureOffset("_MainTex", Vector2.zero);
            }

            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(
                MagiaKraina4209SkalyRules.Warm[0], MagiaKraina4209SkalyRules.Warm[1],
                MagiaKraina4209SkalyRules.Warm[2], alpha));
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(
                MagiaKraina4209SkalyRules.Warm[0], MagiaKraina4209SkalyRules.Warm[1],
                MagiaKraina4209SkalyRules.Warm[2]) * emit);
            return m;
        }

        // Siatka kryształu z modelu I.
        private static void CrystalMesh()
        {
            try
            {
                MagiaKraina4209SkalyRules.Model m = MagiaKraina4209SkalyRules.Find("MR4209_Kraina_I");
                MagiaGlb971 glb = m != null ? MagiaGlb971.FromResource(m.Res) : null;
                if (glb != null)
                {
                    foreach (MagiaGlb971.Prim p in glb.Prims)
                    {
                        if (MatName(glb, p) != "krysztal" || p.Pos == null || p.Pos.Length == 0) continue;
                        s_crystal = p;
                        break;
                    }
                }

                if (s_crystal == null) MagiaLog.Once("kraina4209.krysztal", "[Kraina 4209] brak siatki kryształów I – skały bez drobnych kryształów", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.CrystalMesh", e); }
        }

        private static MagiaGlb971.Prim BeamPrim(MagiaGlb971.Prim p, Vector3 bodyCenter)
        {
            // Overload for callers that do not need the two-sided flag.
            return BeamPrim(p, bodyCenter, out _);
        }

        // Kierunek: główna oś kowariancji wierzchołków; źródło po stronie bryły.
        private static MagiaGlb971.Prim BeamPrim(MagiaGlb971.Prim p, Vector3 bodyCenter, out bool two)
        {
            // Returns null for fewer than three points or a shape that IsBeamShape rejects; One
            // then tries the ring and disc projections.
            two = false;
            if (p == null || p.Pos == null || p.Pos.Length < 3) return null;
            Matrix4x4 mx = Matrix4x4.TRS(p.T, p.R, p.S);
            int n = p.Pos.Length;
            var wp = new Vector3[n];
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                wp[i] = mx.MultiplyPoint3x4(p.Pos[i]);
                sum += wp[i];
            }

            Vector3 mean = sum / n;
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = wp[i] - mean;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }

            // Power iteration: multiplying by the covariance matrix 24 times, starting from up,
            // turns the axis towards the direction of greatest spread. The loop stops early if the
            // product vanishes, for example when all points coincide.
            Vector3 axis = Vector3.up;
            for (int it = 0; it < 24; it++)
            {
                Vector3 nx = new Vector3(
                    xx * axis.x + xy * axis.y + xz * axis.z,
                    xy * axis.x + yy * axis.y + yz * axis.z,
                    xz * axis.x + yz * axis.y + zz * axis.z);
                if (nx.sqrMagnitude < 1e-12f) break;
                axis = nx.normalized;
            }

            // Measures the extent along the axis (lo..hi) and the largest distance from it (rad);
            // IsBeamShape compares the length with the diameter 2·rad.
            float lo = float.MaxValue, hi = float.MinValue, rad = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = wp[i] - mean;
                float t = Vector3.Dot(d, axis);
                if (t < lo) lo = t;
                if (t > hi) hi = t;
                float dist = (d - axis * t).magnitude;
                if (dist > rad) rad = dist;
            }

            if (!MagiaKraina4209SkalyRules.IsBeamShape(hi - lo, 2f * rad)) return null;
            // BeamSource gets the extents and where the body centre projects on the axis;
            // BeamTwoSided decides from these whether the beam glows from a point between the
            // ends.
            float src = MagiaKraina4209SkalyRules.BeamSource(
                lo, hi, Vector3.Dot(bodyCenter - mean, axis));

            if (MagiaKraina4209SkalyRules.BeamTwoSided(lo, hi, src))
            {
                two = true;
                var uvtwo = new Vector2[n];
                for (int i = 0; i < n; i++)
                {
                    float t = Vector3.Dot(wp[i] - mean, axis);
                    uvtwo[i] = new Vector2(0.5f, MagiaKraina4209SkalyRules.BeamT(t, src, lo, hi));
                }

                return Copy(p, uvtwo);
            }

            // The end nearer the body centre becomes v = 0. For example, lo -1, hi 3, hi nearer: a
            // vertex at 3 gets v 0, one at 1 gets 0.5, and one at -1 gets 1.
            bool fromTop = Vector3.Distance(mean + axis * hi, bodyCenter)
                < Vector3.Distance(mean + axis * lo, bodyCenter);
            var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                float t = (Vector3.Dot(wp[i] - mean, axis) - lo) / Mathf.Max(0.0001f, hi - lo);
                uv[i] = new Vector2(0.5f, fromTop ? 1f - t : t);
            }

            return Copy(p, uv);
        }

        // Iskry = kopia cząstek z prefabów gry.
        private static GameObject Sparks()
        {
            // The keys form the outer loop, so every donor is searched for the first key before
            // the second key is tried. The returned object belongs to the donor prefab.
            foreach (string key in MagiaKraina4209SkalyRules.SparkKeys)
            foreach (string donor in MagiaKraina4209SkalyRules.SparkDonors)
            {
                GameObject prefab = null;
                try { prefab = PrefabManager.Cache.GetPrefab<GameObject>(donor); }
                catch (Exception e) { MagiaLog.Site("Kraina4209.Iskry " + donor, e); }

                if (prefab == null) continue;
                foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps != null
                        && MagiaKraina4209SkalyRules.IsSpark(ps.gameObject.name) == key
                        && ps.GetComponent<ParticleSystemRenderer>() != null)
                    {
                        s_sparkSrc = donor + "/" + ps.gameObject.name;
                        return ps.gameObject;
                    }
            }

            s_sparkSrc = "BRAK";
            MagiaLog.Once("kraina4209.sparks", "[Kraina 4209] brak iskier w pochodniach i ognisku " +
                "gry – świecące skały bez cząstek", LogLevel.Error);
            return null;
        }

        private static bool One(MagiaKraina4209SkalyRules.Model m)
        {
            // A missing or empty GLB is logged once per model id and returns false, so Build does
            // not count it.
            MagiaGlb971 glb = MagiaGlb971.FromResource(m.Res);
            if (glb == null || glb.Prims.Count == 0)
            {
                MagiaLog.Once("kraina4209.glb." + m.Id, "[Kraina 4209] brak modelu " + m.Res,
                    LogLevel.Error);
                return false;
            }

            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(m.Prefab, true);

            // Root nie jest materią: usuń collider, renderer i filter pustego prefabu.
            BoxCollider stub = go.GetComponent<BoxCollider>();
            // The empty prefab's placeholder collider, renderer and filter are destroyed as assets
            // (true), so only the parts added below remain on the root.
            if (stub != null) UnityEngine.Object.DestroyImmediate(stub, true);
            var oldr = go.GetComponent<MeshRenderer>();
            if (oldr != null) UnityEngine.Object.DestroyImmediate(oldr, true);
            var oldf = go.GetComponent<MeshFilter>();
            if (oldf != null) UnityEngine.Object.DestroyImmediate(oldf, true);

            ZNetView znv = go.GetComponent<ZNetView>();
            if (znv != null) znv.m_persistent = true;
            // Only rock, leaf and glow parts count towards the bounds, so the beams do not enlarge
            // the placement footprint, the collider or the spark radius.
            Func<MagiaGlb971.Prim, bool> keep = p =>
                MagiaKraina4209SkalyRules.RolaOf(MatName(glb, p))
                    == MagiaKraina4209SkalyRules.Rola.Skala
                || MagiaKraina4209SkalyRules.RolaOf(MatName(glb, p))
                    == MagiaKraina4209SkalyRules.Rola.Lisc
                || MagiaKraina4209SkalyRules.RolaOf(MatName(glb, p))
                    == MagiaKraina4209SkalyRules.Rola.Blask;
            Bounds B = glb.BoundsOf(keep, true);
            // The bounds are stored under the model's spot id for placement, and the corner check
            // is registered with false.
            MagiaKraina4179Place.Remember(m.SpotId, go, B);
            MagiaKraina4179Place.RememberCorners(
                m.SpotId, B, false);
            bool drobna = MagiaKraina4177Rules.Drobna(B.size.x, B.size.y, B.size.z);

            // Większe skały dostają collider z obwiedni, drobne żadnego.
            if (!drobna)
            {
                int layer = LayerMask.NameToLayer("static_solid");
                if (layer >= 0) go.layer = layer;
                var col = go.AddComponent<BoxCollider>();
                col.center = B.center;
                col.size = Vector3.Scale(B.size,
                    new Vector3(0.8f, 0.95f, 0.8f));
            }

            var hover = go.AddComponent<HoverText>();
            hover.m_text = "$" + m.Token;

            if (Gfx)
            {
                // Dwie siatki: Bryla (skała, liście, poświata) i Snop (bez cienia).
                var shell = new List<MagiaGlb971.Prim>();
                var mats = new List<Material>();
                var snop = new List<MagiaGlb971.Prim>();
                var snopOut = new List<MagiaGlb971.Prim>();
                var crys = new List<MagiaGlb971.Prim>();
                // HasDetail turns on both the vertex jitter of rock parts and the added crystals;
                // both use the jittered copies gathered in crys.
                bool jit = MagiaKraina4209SkalyRules.HasDetail(m.Id);
                bool any = false;
                Bounds gb = default(Bounds);
                float jamp = MagiaKraina4209SkalyRules.JitterAmp(
                    Mathf.Max(B.size.x, Mathf.Max(B.size.y, B.size.z)),
                    Mathf.Min(B.size.x, Mathf.Min(B.size.y, B.size.z)));
                foreach (MagiaGlb971.Prim p in glb.Prims)
                {
                    string mn = MatName(glb, p);
                    MagiaKraina4209SkalyRules.Rola rola =
                        MagiaKraina4209SkalyRules.RolaOf(mn);
                    Material mat = null;
                    switch (rola)
                    {
                        case MagiaKraina4209SkalyRules.Rola.Skala:
                            mat = s_rock;
                            break;
                        case MagiaKraina4209SkalyRules.Rola.Lisc:
                            mat = s_leaf;
                            break;
                        case MagiaKraina4209SkalyRules.Rola.Blask:
                            // Miękka poświata idzie do siatki Snop, bez cienia.
                            if (MagiaKraina4209SkalyRules.SoftGlowMat(mn) && s_glowSoft != null)
                            {
                                MagiaGlb971.Prim sg = ThinPrim(p);
                                if (sg != null)
                                {
                                    snopOut.Add(sg);
                                    continue;
                                }
                            }

                            if (MagiaKraina4209SkalyRules.TwoSidedGlowMat(mn))
                            {
                                // Dwustronna poświata: dodatkowa kopia z odwróconymi trójkątami.
                                shell.Add(Flip(p));
                                mats.Add(s_glow);
                                AddGlow(ref any, ref gb, p);
                            }

                            mat = s_glow;
                            break;
                        // Beam parts are collected and resolved after the loop; without s_beam
                        // they are dropped.
                        case MagiaKraina4209SkalyRules.Rola.Snop:
                            if (s_beam != null) snop.Add(p);
                            continue;
                        default:
                            MagiaLog.Once("kraina4209.rola." + m.Id + mn,
                                "[Kraina 4209] nieznany materiał „" + mn + "” w " + m.Res +
                                " – część pominięta", LogLevel.Error);
                            continue;
                    }

                    // A part whose material is still null, for example when no stone was found, is
                    // skipped together with its material slot.
                    if (mat == null) continue;
                    if (rola == MagiaKraina4209SkalyRules.Rola.Blask) AddGlow(ref any, ref gb, p);
                    if (rola == MagiaKraina4209SkalyRules.Rola.Skala && jit)
                    {
                        MagiaGlb971.Prim jp = JitterPrim(p, m.Id[0], jamp);
                        shell.Add(jp);
                        crys.Add(jp);
                    }
                    else
                        shell.Add(p);

                    mats.Add(mat);
                }

                // Everything from this index on was added by AddCrystals and also enlarges the
                // glow bounds, as do the soft glow parts in the Snop mesh.
                int localOnly = shell.Count;
                if (jit) AddCrystals(m, crys, shell, mats);
                for (int i = localOnly; i < shell.Count; i++) AddGlow(ref any, ref gb, shell[i]);
                foreach (MagiaGlb971.Prim p in snopOut) AddGlow(ref any, ref gb, p);

                if (MagiaKraina4209SkalyRules.HasLight(m.Id))
                    AddLight(go, any ? gb : B, B);

                MeshRenderer bodyRend = null;
                MeshRenderer haloRend = null;
                // The body mesh gets one submesh per primitive, in the same order as mats. It
                // casts shadows only when it is at least 0.6 tall and not small.
                Mesh body = MagiaGlb971.Build(m.Prefab, shell, false, true);
                if (body != null)
                {
                    var bg = new GameObject("Bryla");
                    bg.transform.SetParent(go.transform, false);
                    bg.layer = go.layer;
                    bg.AddComponent<MeshFilter>().sharedMesh = body;
                    var bgr = bg.AddComponent<MeshRenderer>();
                    bgr.sharedMaterials = mats.ToArray();
                    bgr.shadowCastingMode = (B.size.y >= 0.6f && !drobna)
                        ? UnityEngine.Rendering.ShadowCastingMode.On
                        : UnityEngine.Rendering.ShadowCastingMode.Off;
                    bodyRend = bgr;
                }

                if (snop.Count > 0 || snopOut.Count > 0)
                {
                    var beam = new List<MagiaGlb971.Prim>(snop.Count + snopOut.Count);
                    var beamMats = new Material[snop.Count + snopOut.Count];
                    for (int i = 0; i < snop.Count; i++)
                    {
                        bool twoSided = false;
                        // Resolved in order: the soft beam along its main axis (two-sided when
                        // marked), then the height ring for ring materials, then the flat disc,
                        // and finally the raw beam material with the original UVs.
                        MagiaGlb971.Prim bp = s_beamSoft != null
                            ? BeamPrim(snop[i], B.center, out twoSided) : null;
                        // Without a two-sided material, a two-sided beam falls back to the
                        // one-sided soft beam.
                        if (bp != null && twoSided && s_beamTwo == null) twoSided = false;
                        MagiaGlb971.Prim rp = bp == null && s_ringSoft != null
                            && MagiaKraina4209SkalyRules.RingGlowMat(MatName(glb, snop[i]))
                                ? RingPrim(snop[i]) : null;
                        MagiaGlb971.Prim dp = bp == null && rp == null && s_beamDisc != null
                            ? DiscPrim(snop[i]) : null;
                        beam.Add(bp ?? rp ?? dp ?? snop[i]);
                        beamMats[i] = bp != null
                            ? (twoSided ? s_beamTwo : s_beamSoft)
                            : rp != null ? s_ringSoft
                            : dp != null ? s_beamDisc : s_beam;
                    }

                    // Soft glow parts follow the beam parts, so their material slots start at
                    // snop.Count.
                    for (int i = 0; i < snopOut.Count; i++)
                    {
                        beam.Add(snopOut[i]);
                        beamMats[snop.Count + i] = s_glowSoft;
                    }

                    Mesh li = MagiaGlb971.Build(m.Prefab + "_snop",
                        beam, true, true);
                    if (li != null)
                    {
                        var lg = new GameObject("Snop");
                        lg.transform.SetParent(go.transform, false);
                        lg.layer = go.layer;
                        lg.AddComponent<MeshFilter>().sharedMesh = li;
                        var lr = lg.AddComponent<MeshRenderer>();
                        lr.sharedMaterials = beamMats;
                        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        lr.receiveShadows = false;
                        haloRend = lr;
                    }
                }

                if (bodyRend != null || haloRend != null)
                {
                    // LODGroup: snopy znikają przy 5%, bryła przy 1,2%.
                    var rendRows = new List<Renderer>(2);
                    if (bodyRend != null) rendRows.Add(bodyRend);
                    if (haloRend != null) rendRows.Add(haloRend);
                    var lod = go.AddComponent<LODGroup>();
                    // LOD 0 shows the body and the beams down to 5% of screen height, LOD 1 the
                    // body alone down to 1.2%, and below that nothing is drawn. Without a body
                    // there is a single level down to 5%.
                    if (bodyRend != null)
                        lod.SetLODs(new[] { new LOD(0.05f, rendRows.ToArray()),
                            new LOD(0.012f,
                            new Renderer[] { bodyRend }) });
                    else
                        lod.SetLODs(new[] { new LOD(0.05f, rendRows.ToArray()) });
                    lod.RecalculateBounds();
                }
                else
                {
                    MagiaLog.Once("kraina4209.vis." + m.Id, "[Kraina 4209] model " + m.Id + " bez wyglądu",
                        LogLevel.Error);
                }

                // Sparks are added only when the model asks for them and a donor was found; Look
                // receives the spark object, the dim flag and the body materials.
                GameObject spr = m.Sparks && s_sparks != null ? AddSparks(go, m, B) : null;
                var look = go.AddComponent<MagiaKraina4209Look>();
                look.Sparks = spr;
                look.Dim = m.Dim;
                look.Body = bodyRend != null ? mats.ToArray() : null;
            }

            // Registered even without graphics, so a graphics-less server still knows the prefab
            // and its collider.
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, true));
            return true;
        }

        private static string MatName(MagiaGlb971 glb, MagiaGlb971.Prim p)
        {
            // An out-of-range material index gives an empty name, which RolaOf then classifies.
            return p == null || p.Material < 0 || p.Material >= glb.Mats.Count
                ? "" : glb.Mats[p.Material].Name;
        }

        // Iskry jako dziecko prefabu, bez dzieci i świateł dawcy, wyłączone do czasu aktywacji.
        private static GameObject AddSparks(GameObject go, MagiaKraina4209SkalyRules.Model m,
            Bounds b)
        {
            try
            {
                GameObject sp = UnityEngine.Object.Instantiate(s_sparks, go.transform, false);
                sp.name = "Iskry";
                // Placed over the body centre at 55% of the model height, but at least 0.2; for
                // example, a height of 2 gives 1.1.
                sp.transform.localPosition = new Vector3(b.center.x,
                    Mathf.Max(0.2f, m.Height * 0.55f),
                    b.center.z);
                sp.transform.localRotation = Quaternion.identity;
                sp.transform.localScale = Vector3.one;
                // The donor's child objects and lights are removed; if the root has no
                // ParticleSystem, the copy is destroyed and null is returned.
                for (int i = sp.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(sp.transform.GetChild(i).gameObject, true);
                foreach (Light lt in sp.GetComponents<Light>())
                    UnityEngine.Object.DestroyImmediate(lt, true);
                ParticleSystem ps = sp.GetComponent<ParticleSystem>();
                if (ps == null)
                {
                    UnityEngine.Object.DestroyImmediate(sp, true);
                    return null;
                }

                var mn = ps.main;
                mn.loop = true;
                mn.playOnAwake = true;
                // At most six slow, small, long-lived sparks, with a slightly negative gravity so
                // they drift upwards; local simulation keeps them with the prefab.
                mn.maxParticles = 6;
                mn.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                mn.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
                mn.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
                mn.startColor = new Color(MagiaKraina4209SkalyRules.Warm[0],
                    MagiaKraina4209SkalyRules.Warm[1] + 0.1f, MagiaKraina4209SkalyRules.Warm[2] + 0.1f, 1f);
                mn.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
                mn.simulationSpace = ParticleSystemSimulationSpace.Local;
                var em = ps.emission;
                em.enabled = true;
                em.rateOverTime = new ParticleSystem.MinMaxCurve(1.5f);
                // Donor bursts, collision, trails, sub-emitters and particle lights are off, so
                // only the steady rate of 1.5 per second emits.
                em.SetBursts(new ParticleSystem.Burst[0]);
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                // The sphere radius is 40% of the larger horizontal size, clamped to 0.2–1.2; for
                // example, 2 m gives 0.8 and 4 m gives 1.2.
                sh.radius = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z)
                    * 0.4f,
                    0.2f, 1.2f);
                var col = ps.collision;
                col.enabled = false;
                var tr = ps.trails;
                tr.enabled = false;
                var sub = ps.subEmitters;
                sub.enabled = false;
                var lights = ps.lights;
                lights.enabled = false;
                var ren = sp.GetComponent<ParticleSystemRenderer>();
                if (ren != null)
                {
                    ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    ren.receiveShadows = false;
                }

                // Left inactive in the prefab; Look holds the reference to it.
                sp.SetActive(false);
                return sp;
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Iskry " + m.Id, e); }

            return null;
        }

        // Przyciemnia emisję świecących części renderera.
        internal static void ApplyDim(Renderer r)
        {
            // Does nothing without a renderer or before Mats created s_glow. Only the slots whose
            // shared material is s_glow get the block, so crystals placed by AddCrystals dim along
            // with the glow parts.
            if (r == null || s_glow == null) return;
            Material[] mats = r.sharedMaterials;
            if (s_dimBlock == null)
            {
                s_dimBlock = new MaterialPropertyBlock();
                // The emission colour 0.22 white overrides the 0.9 set in Glow for those slots
                // only; the shared material itself keeps 0.9.
                s_dimBlock.SetColor("_EmissionColor", Color.white * 0.22f);
            }

            for (int i = 0; i < mats.Length; i++)
                if (mats[i] == s_glow) r.SetPropertyBlock(s_dimBlock, i);
        }

        // Planowanie grupy skał w strefie.
        internal static void PlanZone(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> spots)
        {
            // Plan returns the number of groups it planned for the zone, which is added to
            // Planned; an exception is logged and adds nothing.
            if (!On) return;
            try
            {
                Planned += MagiaKraina4209SkalyRules.Plan(seed, zx, zz, spots, Chance);
            }
            catch (Exception e) { MagiaLog.Site("Kraina4209.Plan", e); }
        }
    }
}
