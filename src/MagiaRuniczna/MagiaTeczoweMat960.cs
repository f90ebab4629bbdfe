/*
 * Builds, caches and applies Unity materials and textures for iridescent wood, a brighter tile
 * variant of it, a tree trunk, leaves and glowing orbs. LoadTex decodes the bundled image files
 * once and stores brightened or combined textures in static fields. Wood, WoodTile, Trunk and
 * Leaves read those fields while cloning a donor material taken from a game piece or tree prefab,
 * and cache what they build, so later calls get the same instance whatever donor they pass.
 * PaintWood and PaintWoodTile put that shared instance into every non-particle renderer slot of an
 * object. ApplyWoodDayNight later swaps such a material's albedo between day and night textures.
 * With no graphics device, texture loading and painting are skipped.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaTeczoweMat960
    {
        /// <summary>
        /// Cached factory results: once set, each factory returns the cached material at once and
        /// ignores any later donor argument.
        /// </summary>
        private static Material s_wood;
        private static Material s_woodTile; // 4.17.1
        private static Material s_trunk; // 4.13.4
        private static Material s_leaves;
        private static Material s_orbs;
        /// <summary>
        /// Textures built once by LoadTex, or lazily by WoodTile for the tile set; any of them can
        /// stay null when decoding fails or no graphics device exists, and SetTex then skips it.
        /// </summary>
        private static Texture2D s_alb;
        private static Texture2D s_trunkAlb; // 4.13.3 - jasniejsze kory
        private static Texture2D s_emit;
        private static Texture2D s_nrm;
        private static Texture2D s_rgh;
        private static Texture2D s_leaf;
        private static Texture2D s_nightAlb;
        /// <summary>
        /// Filled as a side effect of MakeNightAlb, not assigned directly in LoadTex.
        /// </summary>
        private static Texture2D s_trunkNightAlb; // 4.13.2
        private static Texture2D s_albTile; // 4.17.1 - jasniejsza wersja plytki
        private static Texture2D s_nightAlbTile;
        private static Texture2D s_emitTile;
        /// <summary>
        /// Set before any loading work, so LoadTex runs its body at most once even if every texture
        /// fails.
        /// </summary>
        private static bool s_texTried;

        /// <summary>
        /// Donor materials found in tree prefabs; only non-null results are cached, so a failed
        /// lookup scans the prefabs again on the next call.
        /// </summary>
        private static Material s_gameLeaf;
        private static Material s_gameBark;

        /// <summary>
        /// Guards for LogOneShader so each shader kind is logged at most once.
        /// </summary>
        private static bool s_leafLogged;
        private static bool s_barkLogged;

        /// <summary>
        /// Returns true when Unity reports the Null graphics device, and also when reading the
        /// device throws, so a failed query is treated as having no graphics.
        /// </summary>
        internal static bool NoGfx()
        {
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("Teczowe960.Gfx", e); return true; }
        }

        // 4.8: podbicie jasnosci albedo drewna o ile nie ruszamy shaderow -
        // dziala w kazdym shaderze ktory probkuje _MainTex/_BaseMap, bez dotykania shadera.
        private static void LoadTex()
        {
            if (s_texTried) return;
            s_texTried = true;
            if (NoGfx()) return; // 3.8.80: RAM, bez LoadImage + 2x GetPixels32
            // 4.8: podbicie jasnosci albedo drewna - 2.0/+0.02
            s_alb = MakeLiftedAlb("wood_iridescent_albedo.png", "MR981_JotunDrewnoAlb", 2f, 0.02f) ?? MagiaTeczoweGlb960.Tex("wood_iridescent_albedo.png");
            // The emissive, normal, roughness and leaf maps are used as loaded, with no per-pixel
            // changes.
            s_emit = MagiaTeczoweGlb960.Tex("wood_iridescent_emissive.png");
            s_nrm = MagiaTeczoweGlb960.Tex("wood_iridescent_normal.png");
            s_rgh = MagiaTeczoweGlb960.Tex("wood_iridescent_roughness.png");
            s_leaf = MagiaTeczoweGlb960.Tex("foliage_maple.png");
            // 4.8: wersja nocna albedo = albedo + poswiata (emissive) - w nocy zywa, nie czarna
            s_nightAlb = MakeNightAlb();
            // 4.13.3: jasnosc kory (MakeLiftedAlb "MR963_JotunPienAlb" 0.82/+0)
            s_trunkAlb = MakeLiftedAlb("wood_iridescent_albedo.png", "MR963_JotunPienAlb");
        }

        // 4.8: albedo nocne = textura drewna + 40% poswiaty; przy okazji nocna wersja kory.
        private static Texture2D MakeNightAlb()
        {
            try
            {
                // Works from the raw files: the day textures built here finish with Apply(true,
                // true), which drops their CPU copy, so their pixels cannot be read back.
                byte[] ab = MagiaTeczoweGlb960.FileBytes("wood_iridescent_albedo.png");
                byte[] eb = MagiaTeczoweGlb960.FileBytes("wood_iridescent_emissive.png");
                if (ab == null || eb == null) return null;
                // LoadImage is found by reflection on ImageConversion with the (Texture2D, byte[])
                // signature; if it is missing, no night texture is built and ApplyWoodDayNight
                // falls back to day albedo.
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null) return null;
                // LoadImage replaces the 4x4 size with the decoded image's own dimensions.
                Texture2D asrc = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                Texture2D esrc = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                if (!(bool)load.Invoke(null, new object[] { asrc, ab }) || !(bool)load.Invoke(null, new object[] { esrc, eb }))
                { UnityEngine.Object.Destroy(asrc); UnityEngine.Object.Destroy(esrc); return null; }
                // Pixels are combined by index, so both images must have identical dimensions;
                // otherwise nothing is built.
                if (asrc.width != esrc.width || asrc.height != esrc.height)
                { UnityEngine.Object.Destroy(asrc); UnityEngine.Object.Destroy(esrc); return null; }
                Color32[] ap = asrc.GetPixels32();
                Color32[] ep = esrc.GetPixels32();
                // Two results per pixel: bark uses the unlifted albedo, while the main night
                // texture applies LiftWood first.
                Color32[] bark = new Color32[ap.Length];
                // Emissive is added at 40%. Example: albedo 100 with emissive 200 gives 100 + 80 =
                // 180 for bark; every sum clamps at 255.
                float k = 0.4f;
                for (int i = 0; i < ap.Length; i++)
                {
                    int br = ap[i].r + (int)(ep[i].r * k); if (br > 255) br = 255;
                    int bg = ap[i].g + (int)(ep[i].g * k); if (bg > 255) bg = 255;
                    int bb = ap[i].b + (int)(ep[i].b * k); if (bb > 255) bb = 255;
                    bark[i] = new Color32((byte)br, (byte)bg, (byte)bb, ap[i].a);
                    // Overwrites ap in place with the lifted value, so the bark sum above has to
                    // be taken before this line.
                    ap[i] = new Color32(MagiaWyglad981Rules.LiftWood(ap[i].r), MagiaWyglad981Rules.LiftWood(ap[i].g), MagiaWyglad981Rules.LiftWood(ap[i].b), ap[i].a);
                    int r = ap[i].r + (int)(ep[i].r * k); if (r > 255) r = 255;
                    int g = ap[i].g + (int)(ep[i].g * k); if (g > 255) g = 255;
                    int b = ap[i].b + (int)(ep[i].b * k); if (b > 255) b = 255;
                    ap[i] = new Color32((byte)r, (byte)g, (byte)b, ap[i].a);
                }
                // A mipmapped, repeating, trilinear texture with anisotropy; the negative bias
                // picks sharper mip levels, and Apply(true, true) builds the mips and releases the
                // CPU copy.
                Texture2D o = new Texture2D(asrc.width, asrc.height, TextureFormat.RGBA32, true, false) { name = "MR961_NightAlb" };
                o.wrapMode = TextureWrapMode.Repeat;
                o.filterMode = FilterMode.Trilinear;
                o.anisoLevel = 9;
                o.mipMapBias = -0.25f;
                o.SetPixels32(ap);
                o.Apply(true, true);
                try
                {
                    // Bark night pixels go through a temporary texture so LiftPixels can apply
                    // 0.82/+0 to them, e.g. 180 becomes 147; a failure here only leaves
                    // s_trunkNightAlb null and the main night texture is still returned.
                    Texture2D tmp = new Texture2D(asrc.width, asrc.height, TextureFormat.RGBA32, false, false);
                    tmp.SetPixels32(bark);
                    s_trunkNightAlb = LiftPixels(tmp, "MR963_JotunPienNightAlb");
                    UnityEngine.Object.Destroy(tmp);
                }
                catch (Exception e) { MagiaLog.Site("Teczowe963.NightLift", e); }
                // Both sources are also destroyed on the early-return paths above.
                UnityEngine.Object.Destroy(asrc);
                UnityEngine.Object.Destroy(esrc);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.NightAlb", e); return null; }
        }

        /// <summary>
        /// Changes only the albedo slots, so emission, normals and other properties set by the
        /// factories stay as they are.
        /// </summary>
        internal static void ApplyWoodDayNight(Material mat, bool night)
        {
            if (mat == null) return;
            // 4.13.3: pien Jotuna ma wlasne albedo dzienne i nocne
            bool isBark = mat == s_trunk || (mat.name != null && mat.name.IndexOf("JotunPien", System.StringComparison.Ordinal) >= 0);
            // 4.17.1: jednolita plytka - wlasne albedo dzienne i nocne.
            bool isTile = mat == s_woodTile || (mat.name != null && mat.name.IndexOf("TeczowePlytka", System.StringComparison.Ordinal) >= 0);
            // At night the night texture is used only if it was built; otherwise the day texture
            // of the same kind, then s_alb. Example: tile at night with s_nightAlbTile null gives
            // s_albTile, or s_alb if that is null too.
            Texture2D tex = isBark
                ? (night && s_trunkNightAlb != null
                    ? s_trunkNightAlb
                    : s_trunkAlb ?? s_alb)
                : isTile
                    ? (night && s_nightAlbTile != null
                        ? s_nightAlbTile
                        : s_albTile ?? s_alb)
                    : (night && s_nightAlb != null ? s_nightAlb : s_alb);
            // On a headless run every candidate is null, so the material is left unchanged.
            if (tex == null) return;
            // Only properties the shader has are set, which covers both the _MainTex and the
            // _BaseMap naming.
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
        }

        // 4.8: jasnosc albedo tekstury wczytanej z pliku - domyslny profil.
        private static Texture2D MakeLiftedAlb(string file, string name)
        {
            return MakeLiftedAlb(file, name, 0.82f, 0f);
        }

        // 4.13.3: parametryzowany profil
        private static Texture2D MakeLiftedAlb(string file, string name, float mul, float add)
        {
            try
            {
                // Any null step or exception yields null, which lets LoadTex fall back to the
                // unmodified texture.
                byte[] raw = MagiaTeczoweGlb960.FileBytes(file);
                if (raw == null) return null;
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null) return null;
                Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                // A failed decode destroys the empty source before returning.
                if (!(bool)load.Invoke(null, new object[] { src, raw })) { UnityEngine.Object.Destroy(src); return null; }
                Texture2D o = LiftPixels(src, name, mul, add);
                UnityEngine.Object.Destroy(src);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe963.LiftAlb", e); return null; }
        }

        // 4.13.3: jasnosc z juz wczytanej textury - 0.82/+0.
        private static Texture2D LiftTex(Texture2D src, string name)
        {
            if (src == null) return null;
            try
            {
                Color32[] px = src.GetPixels32();
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, false);
                copy.SetPixels32(px);
                Texture2D o = LiftPixels(copy, name);
                UnityEngine.Object.Destroy(copy);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe963.LiftTex", e); return MakeLiftedAlb("wood_iridescent_albedo.png", name); }
        }

        private static Texture2D LiftPixels(Texture2D src, string name)
        {
            return LiftPixels(src, name, 0.82f, 0f);
        }

        // 4.13.3: rdzen liftu parametryzowany; domyslnie 0.82/+0.
        private static Texture2D LiftPixels(Texture2D src, string name, float mul, float addF)
        {
            // addF is a fraction of full scale and is turned into byte units here: 0.02 becomes
            // 5.1.
            if (src == null) return null;
            Color32[] px = src.GetPixels32();
            float add = addF * 255f;
            for (int i = 0; i < px.Length; i++)
            {
                // Values are truncated and only the upper bound is clamped; alpha passes through.
                // Example with 0.82/+0: 255 becomes 209.
                int r = (int)(px[i].r * mul + add);
                int g = (int)(px[i].g * mul + add);
                int b = (int)(px[i].b * mul + add);
                if (r > 255) r = 255; if (g > 255) g = 255; if (b > 255) b = 255;
                px[i] = new Color32((byte)r, (byte)g, (byte)b, px[i].a);
            }
            // The result is a new mipmapped texture; src is only read, and destroying it stays the
            // caller's job.
            Texture2D o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false) { name = name };
            o.wrapMode = TextureWrapMode.Repeat;
            o.filterMode = FilterMode.Trilinear;
            o.anisoLevel = 9;
            o.mipMapBias = -0.25f;
            o.SetPixels32(px);
            o.Apply(true, true);
            return o;
        }

        // 4.8: klon kory drzewa z gry z jasnym albedo i poswiata
        internal static Material Trunk()
        {
            // LoadTex runs before the cache check so the albedo fields exist when the first trunk
            // is built.
            LoadTex();
            if (s_trunk != null) return s_trunk;
            // Donor order: a bark material from a game tree prefab, then the iridescent wood
            // material; with neither, or if cloning throws, a fresh material on the FindShader
            // shader is used.
            Material donor = GameBark() ?? Wood(null);
            Material m;
            try { m = donor != null ? new Material(donor) : new Material(FindShader()); }
            catch (Exception e) { MagiaLog.Site("Teczowe963.TrunkMat", e); m = new Material(FindShader()); }
            m.name = "MR4134_PienJotuna";
            // Prefers the 0.82 bark albedo, with s_alb as the fallback.
            Texture2D tex = s_trunkAlb ?? s_alb;
            SetTex(m, tex, "_MainTex", "_BaseMap", "_Albedo", "_Diffuse");
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // A uniform grey emission of 0.35 is written to whichever emission property the shader
            // exposes, and the _EMISSION keyword is enabled alongside _EmissionColor.
            float glow = 0.35f;
            Color glowColor = new Color(glow, glow, glow, 1f);
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", glowColor); m.EnableKeyword("_EMISSION"); }
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", glowColor);
            s_trunk = m;
            LogOneShader("kory", m);
            // s_trunk is already set, and the log call is wrapped, so a logging failure cannot
            // stop the material from being returned.
            try { MagiaRunicznaPlugin.Log?.LogInfo("Drzewo 4134: material=" + m.name + " shader=" + (m.shader != null ? m.shader.name : "brak") + " tekstura=" + (tex != null ? tex.name : "brak") + " kolor=1,1,1 emisja=" + glow.ToString("0.00") + " poświata=wlaczona"); } catch (Exception e) { MagiaLog.Site("Drzewo4130", e); }
            return m;
        }

        // --- DONORZY 4.13.9: liscie i kora pobrane prosto z prefabu drzewa w grze ---

        private static Material GameLeaf()
        {
            // A null pick is not cached, so every call repeats the prefab scan until a material is
            // found.
            if (s_gameLeaf != null) return s_gameLeaf;
            s_gameLeaf = PickTreeMat(true);
            return s_gameLeaf;
        }

        private static Material GameBark()
        {
            if (s_gameBark != null) return s_gameBark;
            s_gameBark = PickTreeMat(false);
            return s_gameBark;
        }

        // leaf=true: pierwszy lisciowy material, false: pierwszy nie-lisciowy.
        private static Material PickTreeMat(bool leaf)
        {
            // Without the Jotunn prefab manager no search or fallback runs, so both leaf and bark
            // get null.
            if (Jotunn.Managers.PrefabManager.Instance == null) return null;
            // Prefabs are searched in this order; the first tree with a material of the requested
            // kind wins, and trees lacking that kind are skipped.
            string[] trees = { "Beech1", "Oak1", "Birch1", "Birch2" };
            for (int ti = 0; ti < trees.Length; ti++)
            {
                GameObject pr = null;
                try { pr = Jotunn.Managers.PrefabManager.Instance.GetPrefab(trees[ti]); }
                catch (Exception e) { MagiaLog.Site("Tecz989.Dawca " + trees[ti], e); }
                if (pr == null) continue;
                Material lisc = null;
                Material kora = null;
                // The true argument includes renderers on inactive children.
                Renderer[] rends = pr.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < rends.Length; r++)
                {
                    Renderer rn = rends[r];
                    if (rn == null) continue;
                    Material[] sms = rn.sharedMaterials;
                    if (sms == null) continue;
                    for (int s = 0; s < sms.Length; s++)
                    {
                        Material sm = sms[s];
                        // Error-shader, snow and StaticRock materials are never picked.
                        if (sm == null || sm.shader == null || sm.shader.name == "Hidden/InternalErrorShader") continue;
                        // 4.13.9: shadery ze sniegiem odrzucamy u ZRODLA
                        string sn = sm.shader.name ?? "";
                        if (sn.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // 4.13.12: StaticRock to skala, nie drewno.
                        if (sn.IndexOf("StaticRock", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // On multi-material renderers slot 0 is skipped. Example: materials [A, B]
                        // only consider B, while a single-material renderer keeps its slot 0.
                        if (sms.Length > 1 && s == 0) continue;
                        // 3.8.90: liscie rozpoznajemy po nazwie GameObjectu i materialu.
                        string low = ((rn.gameObject.name ?? "") + " " + (sm.name ?? "")).ToLowerInvariant();
                        bool liscVis = low.Contains("leaf") ? true : low.Contains("lisc");
                        if (liscVis)
                        {
                            // Only the first match of each kind within one tree is kept.
                            if (lisc == null) lisc = sm;
                        }
                        else
                        {
                            if (kora == null) kora = sm;
                        }
                    }
                }
                if (leaf && lisc != null) return lisc;
                if (!leaf && kora != null) return kora;
            }

            // Gdy zabraknie prefabow drzew, kora bierze shader roslin - nadal z tej gry.
            if (leaf) return null;
            Shader plant = MagiaWyglad979.GameShader(MagiaWyglad979Rules.PlantShaderDonors);
            return plant == null ? null : new Material(plant) { name = "MR989_KoraZapas" };
        }

        private static void LogOneShader(string co, Material m)
        {
            // Any label other than "liści" shares the bark flag.
            if (co == "liści") { if (s_leafLogged) return; s_leafLogged = true; }
            else { if (s_barkLogged) return; s_barkLogged = true; }
            // A null material or shader logs "brak" instead of throwing.
            string sn = m != null && m.shader != null ? m.shader.name : "brak";
            MagiaRunicznaPlugin.Log?.LogInfo("Jotunowe Drzewo 989: shader " + co + ": " + sn);
        }

        // Wspolny szukacz shadera z lancuchem awaryjnym.
        private static Shader FindShader()
        {
            // Names are tried in order and the error shader is rejected; the final Shader.Find can
            // still return null if Standard is not present.
            string[] names = { "Standard", "Custom/Piece", "Legacy Shaders/Diffuse", "Hidden/InternalErrorShader" };
            for (int i = 0; i < names.Length; i++)
            {
                Shader sh = Shader.Find(names[i]);
                if (sh != null && sh.name != "Hidden/InternalErrorShader") return sh;
            }
            return Shader.Find("Standard");
        }

        // Klon drewna donora + teczowe tekstury. Donor = dowolny drewniany piece
        // (zapasowo woodwall).
        internal static Material Wood(Material donor)
        {
            // The cache check follows LoadTex, so the donor of the first successful call fixes the
            // material for every later caller.
            LoadTex();
            if (s_wood != null) return s_wood;
            // A donor whose shader is not a piece shader is swapped for the woodwall piece
            // material; a null donor stays null and is handled below.
            if (donor != null && !MagiaWyglad981Rules.IsPieceShader(donor.shader != null ? donor.shader.name : null))
                donor = MagiaWyglad981.PieceMat("woodwall");
            Material m = null;
            try { if (donor != null) m = new Material(donor); }
            catch (Exception e) { MagiaLog.Site("Teczowe960.WoodMat", e); m = null; }
            // When no donor was given or cloning failed, woodwall is the last source; without it
            // this returns null, PaintWood and WoodTile then do nothing, and Trunk uses its
            // FindShader fallback.
            if (m == null)
            {
                Material wall = MagiaWyglad981.PieceMat("woodwall");
                if (wall == null) return null;
                try { m = new Material(wall); }
                catch (Exception e) { MagiaLog.Site("Teczowe960.WoodMat2", e); return null; }
            }
            m.name = "MR961_TeczoweDrewno";
            // SetTex skips null textures, so on a headless run the donor's own maps remain in
            // place.
            SetTex(m, s_alb, "_MainTex", "_BaseMap", "_Albedo", "_Diffuse");
            SetTex(m, s_nrm, "_BumpMap", "_NormalMap", "_BumpSpecMap");
            // The keyword is enabled whether or not a normal map was set; an exception here is
            // only logged.
            try { m.EnableKeyword("_NORMALMAP"); }
            catch (Exception e) { MagiaLog.Site("Teczowe961.NrmKw", e); }
            // 0.85 goes on both bump-scale names so either shader naming gets the same strength.
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0.85f);
            if (m.HasProperty("_NormalScale")) m.SetFloat("_NormalScale", 0.85f);
            SetTex(m, s_emit, "_EmissionMap", "_EmissiveTex", "_EmissionTex");
            // PackSmooth builds a new texture each time it is called, but the cache means Wood
            // reaches this line once.
            Texture2D smooth = PackSmooth(s_rgh);
            if (smooth != null) SetTex(m, smooth, "_MetallicGlossMap", "_SpecGlossMap", "_GlossMap", "_SmoothnessTexture");
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Same 0.35 grey glow as Trunk, applied to both emission property names.
            float glow = 0.35f;
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(glow, glow, glow)); m.EnableKeyword("_EMISSION"); }
            if (m.HasProperty("_Emission")) m.SetColor("_Emission", new Color(glow, glow, glow));
            // Non-metallic with smoothness 0.38; _GlossMapScale 1 keeps the packed smoothness map
            // at full strength.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.38f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.38f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
            if (m.HasProperty("_RippleDistance")) m.SetFloat("_RippleDistance", 0f);
            s_wood = m;
            return m;
        }

        // Liscie: klon donora albo lisci z gry; bez nich wlasna tekstura klonu.
        internal static Material Leaves(Material donor)
        {
            LoadTex();
            if (s_leaves != null) return s_leaves;
            // An explicit donor wins over the game leaf, and whichever is used on the first call
            // is cached for all later calls.
            Material src = donor != null ? donor : GameLeaf();
            Material m;
            try { m = src != null ? new Material(src) : new Material(FindShader()); }
            catch (Exception e) { MagiaLog.Site("Teczowe960.LeafMat", e); m = new Material(FindShader()); }
            m.name = "MR989_LiscieZGry";
            // Only with no donor does the material get the bundled maple texture as both albedo
            // and emission, cutoff 0.35, _SrcBlend 1 and alpha testing.
            if (src == null)
            {
                SetTex(m, s_leaf, "_MainTex", "_BaseMap", "_Albedo");
                SetTex(m, s_leaf, "_EmissionMap", "_EmissiveTex");
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.35f);
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(0.35f, 0.35f, 0.35f)); m.EnableKeyword("_EMISSION"); }
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
                try { m.EnableKeyword("_ALPHATEST_ON"); }
                catch (Exception e) { MagiaLog.Site("Teczowe960.AlphaTest", e); }
            }
            else if (m.HasProperty("_Cutoff") && m.GetFloat("_Cutoff") < 0.05f)
            {
                m.SetFloat("_Cutoff", 0.35f);
            }
            s_leaves = m;
            LogOneShader("liści", m);
            return m;
        }

        // Swietliki: cieply, swiecacy material.
        internal static Material Orbs()
        {
            // Does not call LoadTex; it uses only the FindShader shader with a warm tint, and the
            // 1.2 red emission is above 1 for a strong glow.
            if (s_orbs != null) return s_orbs;
            Material m = new Material(FindShader()) { name = "MR960_Swietliki" };
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 0.95f, 0.6f, 1f));
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", new Color(1.2f, 1f, 0.4f)); m.EnableKeyword("_EMISSION"); }
            s_orbs = m;
            return m;
        }

        // 4.17.1: klon drewna z jasniejszym albedo plytki, wlasna poswiata i gladkoscia.
        internal static Material WoodTile(Material donor)
        {
            LoadTex();
            if (s_woodTile != null) return s_woodTile;
            // The tile is a clone of Wood, so Wood's cache and donor rules apply first; a null
            // wood means a null tile.
            Material wood = Wood(donor);
            if (wood == null) return null;
            try
            {
                // Tile textures are built lazily here, not in LoadTex, and kept across calls once
                // built.
                if (s_albTile == null) s_albTile = MakeTileLiftedAlb();
                if (s_nightAlbTile == null) s_nightAlbTile = MakeTileNightAlb();
                if (s_emitTile == null) s_emitTile = MakeTileEmit();
                // The smoothness map is rebuilt on every call until a tile material has been
                // cached.
                Texture2D smooth = MakeTileSmooth();
                // Without the tile albedo or emission the plain wood is returned and s_woodTile
                // stays null, so the next call tries again.
                if (s_albTile == null || s_emitTile == null) return wood;
                Material m = new Material(wood) { name = "MR4171_TeczowePlytka" };
                SetTex(m, s_albTile, "_MainTex", "_BaseMap", "_Albedo", "_Diffuse");
                SetTex(m, s_emitTile, "_EmissionMap", "_EmissiveTex", "_EmissionTex");
                // 4.14.3: gladkosc z odwroconej szorstkosci.
                if (smooth != null) SetTex(m, smooth, "_MetallicGlossMap", "_SpecGlossMap", "_GlossMap", "_SmoothnessTexture");
                s_woodTile = m;
                return m;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe4171.WoodTile", e); return wood; }
        }

        // 4.17.2: wspolne ustawienia tekstur plytki.
        private static void StyleTileTex(Texture2D o, string name, float bias)
        {
            // Shared sampler settings for the tile textures; every caller passes bias 0, unlike
            // the -0.25 used for the other textures.
            o.name = name; o.wrapMode = TextureWrapMode.Repeat; o.filterMode = FilterMode.Trilinear; o.anisoLevel = 9; o.mipMapBias = bias;
        }

        // 4.17.1: albedo plytki rozjasnione 2.0/+5.1
        private static Texture2D MakeTileLiftedAlb()
        {
            try
            {
                byte[] raw = MagiaTeczoweGlb960.FileBytes("wood_iridescent_albedo.png");
                if (raw == null) return null;
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null) return null;
                Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                if (!(bool)load.Invoke(null, new object[] { src, raw })) { UnityEngine.Object.Destroy(src); return null; }
                Color32[] px = src.GetPixels32();
                // The add is already in byte units: 5.1 equals 0.02 × 255, so this matches the
                // s_alb profile. Example: 60 becomes 125, and 125 or more clamps to 255.
                float mul = 2.0f, add = 5.1f;
                for (int i = 0; i < px.Length; i++)
                {
                    int r = (int)(px[i].r * mul + add); if (r > 255) r = 255;
                    int g = (int)(px[i].g * mul + add); if (g > 255) g = 255;
                    int b = (int)(px[i].b * mul + add); if (b > 255) b = 255;
                    px[i] = new Color32((byte)r, (byte)g, (byte)b, px[i].a);
                }
                // Differs from s_alb only in its name and a zero mip bias.
                Texture2D o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false);
                StyleTileTex(o, "MR4171_PlytkaAlb", 0f);
                o.SetPixels32(px);
                o.Apply(true, true);
                UnityEngine.Object.Destroy(src);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe4171.TileAlb", e); return null; }
        }

        // 4.8: albedo nocne = rozjasnione drewno + 40% poswiaty tego samego emissive
        private static Texture2D MakeTileNightAlb()
        {
            try
            {
                byte[] ab = MagiaTeczoweGlb960.FileBytes("wood_iridescent_albedo.png");
                byte[] eb = MagiaTeczoweGlb960.FileBytes("wood_iridescent_emissive.png");
                if (ab == null || eb == null) return null;
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null) return null;
                Texture2D asrc = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                Texture2D esrc = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                if (!(bool)load.Invoke(null, new object[] { asrc, ab }) || !(bool)load.Invoke(null, new object[] { esrc, eb }))
                { UnityEngine.Object.Destroy(asrc); UnityEngine.Object.Destroy(esrc); return null; }
                if (asrc.width != esrc.width || asrc.height != esrc.height)
                { UnityEngine.Object.Destroy(asrc); UnityEngine.Object.Destroy(esrc); return null; }
                Color32[] ap = asrc.GetPixels32();
                Color32[] ep = esrc.GetPixels32();
                float k = 0.4f;
                // Same pixel rule as the main night texture in MakeNightAlb: LiftWood on each
                // channel, then 40% of the emissive added with a clamp at 255; no bark variant is
                // produced.
                for (int i = 0; i < ap.Length; i++)
                {
                    ap[i] = new Color32(MagiaWyglad981Rules.LiftWood(ap[i].r), MagiaWyglad981Rules.LiftWood(ap[i].g), MagiaWyglad981Rules.LiftWood(ap[i].b), ap[i].a);
                    int r = ap[i].r + (int)(ep[i].r * k); if (r > 255) r = 255;
                    int g = ap[i].g + (int)(ep[i].g * k); if (g > 255) g = 255;
                    int b = ap[i].b + (int)(ep[i].b * k); if (b > 255) b = 255;
                    ap[i] = new Color32((byte)r, (byte)g, (byte)b, ap[i].a);
                }
                Texture2D o = new Texture2D(asrc.width, asrc.height, TextureFormat.RGBA32, true, false);
                StyleTileTex(o, "MR4171_PlytkaNightAlb", 0f);
                o.SetPixels32(ap);
                o.Apply(true, true);
                UnityEngine.Object.Destroy(asrc);
                UnityEngine.Object.Destroy(esrc);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe4171.TileNightAlb", e); return null; }
        }

        private static Texture2D MakeTileEmit()
        {
            try
            {
                byte[] raw = MagiaTeczoweGlb960.FileBytes("wood_iridescent_emissive.png");
                if (raw == null) return null;
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null) return null;
                Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                if (!(bool)load.Invoke(null, new object[] { src, raw })) { UnityEngine.Object.Destroy(src); return null; }
                Color32[] px = src.GetPixels32();
                // Level 0 holds the emissive pixels unchanged; the higher levels are filled by
                // hand below.
                Texture2D o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false);
                StyleTileTex(o, "MR4171_PlytkaEmit", 0f);
                o.SetPixels32(px);
                // Pixels are copied into the rules class's Rgba type so MaxMip can work on them.
                MagiaTeczowePlytka4171Rules.Rgba[] cur = new MagiaTeczowePlytka4171Rules.Rgba[px.Length];
                for (int i = 0; i < px.Length; i++)
                    cur[i] = new MagiaTeczowePlytka4171Rules.Rgba(px[i].r, px[i].g, px[i].b, px[i].a);
                int w = src.width, h = src.height;
                // Uses the texture's own mip count, falling back to MipCount from the source size
                // if that reports less than one.
                int mips = o.mipmapCount;
                if (mips < 1) mips = MagiaTeczowePlytka4171Rules.MipCount(src.width, src.height);
                // Each level is computed from the previous one by MaxMip, which returns the next
                // size and pixels. Example: a 1024x1024 source has 11 levels, so this loop fills
                // levels 1 to 10.
                for (int l = 1; l < mips; l++)
                {
                    int nw, nh; MagiaTeczowePlytka4171Rules.Rgba[] next;
                    MagiaTeczowePlytka4171Rules.MaxMip(w, h, cur, out nw, out nh, out next);
                    Color32[] pl = new Color32[next.Length];
                    for (int i = 0; i < next.Length; i++) pl[i] = new Color32(next[i].R, next[i].G, next[i].B, next[i].A);
                    o.SetPixels32(pl, l);
                    cur = next; w = nw; h = nh;
                }
                // updateMipmaps is false so Unity keeps the hand-built levels instead of
                // regenerating them, and the CPU copy is released.
                o.Apply(false, true);
                UnityEngine.Object.Destroy(src);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe4171.TileEmit", e); return null; }
        }

        private static Texture2D MakeTileSmooth()
        {
            try
            {
                byte[] raw = MagiaTeczoweGlb960.FileBytes("wood_iridescent_roughness.png");
                if (raw == null) return null;
                // The last argument marks the data as linear, because it holds roughness values
                // rather than colour.
                Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { src, raw })) { UnityEngine.Object.Destroy(src); return null; }
                Color32[] px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    // Smoothness is 255 minus the green roughness. Example: green 200 gives 55,
                    // stored in G and A with R and B zero, so a shader reading metallic from R
                    // sees none.
                    byte s = (byte)(255 - px[i].g);
                    px[i] = new Color32(0, s, 0, s);
                }
                Texture2D o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, true);
                StyleTileTex(o, "MR4171_PlytkaSmooth", 0f);
                o.SetPixels32(px);
                o.Apply(true, true);
                UnityEngine.Object.Destroy(src);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe4171.TileSmooth", e); return null; }
        }

        // 4.17.1: maluje wszystkie renderery obiektu materialem plytki i dodaje migotanie.
        internal static void PaintWoodTile(GameObject go, Material donor)
        {
            // Null objects and headless runs are skipped before any material is built.
            if (go == null || NoGfx()) return;
            Material m = WoodTile(donor);
            if (m == null) return;
            // Every painted renderer shares the one cached material, so later changes to it, such
            // as ApplyWoodDayNight, show on every painted object.
            Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer rn = rends[i];
                // Particle renderers keep their own materials.
                if (rn is ParticleSystemRenderer) continue;
                Material[] mats = rn.sharedMaterials;
                // Every slot gets the same material and the slot count is kept; the flicker
                // component is added once per renderer object, and only on renderers that already
                // had materials.
                if (mats == null || mats.Length == 0) { rn.sharedMaterial = m; }
                else { Material[] rm = new Material[mats.Length]; for (int k = 0; k < mats.Length; k++) rm[k] = m; rn.sharedMaterials = rm; if (rn.GetComponent<MagiaTeczoweFlicker960>() == null) rn.gameObject.AddComponent<MagiaTeczoweFlicker960>(); }
            }
        }

        // 4.8: maluje wszystkie renderery obiektu teczowym drewnem i dodaje migotanie.
        internal static void PaintWood(GameObject go, Material donor)
        {
            if (go == null || NoGfx()) return;
            // As in PaintWoodTile, a null wood material leaves the renderers untouched.
            Material m = Wood(donor);
            if (m == null) return;
            // Same replacement rules as PaintWoodTile, but with the plain wood material.
            Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer rn = rends[i];
                if (rn is ParticleSystemRenderer) continue;
                Material[] mats = rn.sharedMaterials;
                if (mats == null || mats.Length == 0) { rn.sharedMaterial = m; }
                else { Material[] rm = new Material[mats.Length]; for (int k = 0; k < mats.Length; k++) rm[k] = m; rn.sharedMaterials = rm; if (rn.GetComponent<MagiaTeczoweFlicker960>() == null) rn.gameObject.AddComponent<MagiaTeczoweFlicker960>(); }
            }
        }

        private static void SetTex(Material m, Texture tex, params string[] names)
        {
            // Writes the texture to each listed property the shader has, so one call covers
            // several naming schemes; a null texture leaves the existing one in place.
            if (m == null || tex == null) return;
            for (int i = 0; i < names.Length; i++)
                if (m.HasProperty(names[i])) m.SetTexture(names[i], tex);
        }

        // Szorstkosc -> gładkość: odwróć i wpakuj w zielony kanał i alfę;
        // reszta zero, by nie rozbić innych materiałów.
        private static Texture2D PackSmooth(Texture2D rough)
        {
            // Returns null for a null rough texture; otherwise the pixels come from decoding the
            // roughness file again.
            if (rough == null) return null;
            try
            {
                byte[] raw = MagiaTeczoweGlb960.FileBytes("wood_iridescent_roughness.png");
                if (raw == null) return null;
                Texture2D src = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
                var load = typeof(ImageConversion).GetMethod("LoadImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (load == null || !(bool)load.Invoke(null, new object[] { src, raw })) { UnityEngine.Object.Destroy(src); return null; }
                Color32[] px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    byte s = (byte)(255 - px[i].g); // tylko kanał zielony
                    px[i] = new Color32(0, s, 0, s);
                }
                // Same packing as MakeTileSmooth, but as its own linear, mipmapped texture with
                // the -0.25 bias used for the plain wood.
                Texture2D o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, true) { name = "MR961_Smooth" };
                o.wrapMode = TextureWrapMode.Repeat;
                o.filterMode = FilterMode.Trilinear;
                o.anisoLevel = 9;
                o.mipMapBias = -0.25f;
                o.SetPixels32(px);
                o.Apply(true, true);
                UnityEngine.Object.Destroy(src);
                return o;
            }
            catch (Exception e) { MagiaLog.Site("Teczowe961.PackSmooth", e); return null; }
        }
    }
}
