/*
 * Holds pure colour and UV rules for a pedestal, and a builder that assembles its stone, iron and
 * gold materials. Each getter builds its material once through Make and caches it in a static
 * field, so later calls return the same instance. Make clones a Custom/Piece material from a
 * wooden game prefab, or falls back to a legacy shader. It then loads embedded albedo, normal and
 * emission textures; for stone it swaps in a texture copied from a marble prefab. Finally it
 * recolours iron or gold pixels and sets tiling, normal map, metallic, smoothness and emission.
 * The rules classes also expose SelfTest checks that return a reason string.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Czysta logika 0.42.163: stal 3/5, drobny detal kamienia bez ściemniania.</summary>
    internal static class MagiaBifrostPedestal4163Rules
    {
        internal const int BifrostSteel = 3;
        internal const int CauldronSteel = 5;
        internal const string Steel = "MagiaRuniczna_GwiezdnaStal";

        /// <summary>Klucz przepisu piedestału.</summary>
        internal const string PedestalRecipeKeyV2 = "BifrostPiedestalPrzepisV2";

        /// <summary>
        /// Make takes its stone tiling from MagiaBifrostPedestal4164Rules (2×1), not from these 4×2
        /// values; StoneBump here is the value Make writes as the stone _BumpScale.
        /// </summary>
        internal const float StoneScaleU = 4f;
        internal const float StoneScaleV = 2f;
        internal const float StoneBump = 0.85f;
        internal const float VeinAmt = 0.14f;
        /// <summary>
        /// EnrichPixel's output luma must not fall below this fraction (92%) of the input luma.
        /// </summary>
        internal const float MinLumaKeep = 0.92f;

        /// <summary>Dodaje detal do piksela i pilnuje, by jasność nie spadła poniżej progu (bez ujemnych składowych).</summary>
        internal static void EnrichPixel(float r, float g, float b, float detailLuma, out float or, out float og, out float ob)
        {
            // Detail luma is centred on 0.5 and scaled, so for detail in [0,1] every channel
            // shifts by between -0.07 and +0.07; detail 0.2 gives -0.042.
            float amt = (detailLuma - 0.5f) * VeinAmt;
            or = r + amt;
            og = g + amt;
            ob = b + amt;
            // Each channel is clamped to [0,1] before luma is measured.
            if (or < 0f) or = 0f; else if (or > 1f) or = 1f;
            if (og < 0f) og = 0f; else if (og > 1f) og = 1f;
            if (ob < 0f) ob = 0f; else if (ob > 1f) ob = 1f;
            // Rec.601 weights give the luma before and after the shift.
            float src = 0.299f * r + 0.587f * g + 0.114f * b;
            float dst = 0.299f * or + 0.587f * og + 0.114f * ob;
            float needMin = src * MinLumaKeep;
            // Rescales only when the result is darker than the threshold; a near-zero dst is
            // skipped to avoid dividing by almost nothing. Example: input (0.40,0.38,0.36) has
            // luma 0.3837; detail 0.2 drops it to about 0.3417; needMin is 0.3530, so scale ≈
            // 1.033 lifts it back to about 0.353.
            if (dst < needMin && dst > 1e-6f)
            {
                float scale = needMin / dst;
                or *= scale; og *= scale; ob *= scale;
                // Clamping after the rescale can leave a very bright pixel slightly under needMin.
                if (or > 1f) or = 1f;
                if (og > 1f) og = 1f;
                if (ob > 1f) ob = 1f;
            }
        }

        /// <summary>Przywraca średnią jasność źródła, tylko gdy spadła.</summary>
        internal static void RenormMean(float[] rgb, int pixels, float srcMean)
        {
            // Does nothing on a null array, zero pixels, or an array shorter than pixels*3 floats.
            if (pixels <= 0 || rgb == null || rgb.Length < pixels * 3) return;
            double sum = 0;
            for (int i = 0; i < pixels; i++)
                sum += 0.299f * rgb[i * 3] + 0.587f * rgb[i * 3 + 1] + 0.114f * rgb[i * 3 + 2];
            float dstMean = (float)(sum / pixels);
            // Only brightens: it returns when the mean is already at or above srcMean (within
            // 1e-5), or when the mean is near zero.
            if (dstMean >= srcMean - 1e-5f || dstMean <= 1e-6f) return;
            // Example: srcMean 0.5 and dstMean 0.4 give scale 1.25 on every channel; channels
            // clamped at 1 can keep the restored mean a little below srcMean.
            float scale = srcMean / dstMean;
            for (int i = 0; i < rgb.Length && i < pixels * 3; i++)
            {
                float v = rgb[i] * scale;
                rgb[i] = v > 1f ? 1f : v;
            }
        }

        /// <summary>
        /// CapU and CapV map cos and sin of an angle from [-1,1] to [0,1], a circle of UVs centred
        /// on (0.5,0.5). BowlU spreads segment i of seg over 0..2 so the texture wraps twice, e.g.
        /// i=12, seg=24 gives 1; seg ≤ 0 returns 0 instead of dividing by zero.
        /// </summary>
        internal static float CapU(float cosA) { return 0.5f + 0.5f * cosA; }
        internal static float CapV(float sinA) { return 0.5f + 0.5f * sinA; }
        internal static float BowlU(int i, int seg) { return seg > 0 ? (float)i / seg * 2f : 0f; }

        /// <summary>
        /// Runs EnrichPixel on one dark and one bright detail sample and checks the UV helpers at
        /// fixed points. Returns true with a summary, or false with the errors joined by "; ".
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var errs = new List<string>();
            float r2, g2, b2;
            EnrichPixel(0.40f, 0.38f, 0.36f, 0.20f, out r2, out g2, out b2);
            float srcLuma = 0.299f * 0.40f + 0.587f * 0.38f + 0.114f * 0.36f;
            if (0.299f * r2 + 0.587f * g2 + 0.114f * b2 < srcLuma * MinLumaKeep - 0.001f)
                errs.Add("piksel ściemniały poniżej progu");
            EnrichPixel(0.40f, 0.38f, 0.36f, 0.80f, out r2, out g2, out b2);
            // Detail 0.8 adds +0.042 per channel; this fails only if both red and green end up
            // below their inputs.
            if (r2 < 0.40f * 0.999f && g2 < 0.38f * 0.999f) errs.Add("jasny detal nie rozjaśnia");
            if (System.Math.Abs(CapU(1f) - 1f) > 1e-3f || System.Math.Abs(CapU(-1f)) > 1e-3f
                || System.Math.Abs(CapV(0f) - 0.5f) > 1e-3f) errs.Add("UV kapli");
            if (System.Math.Abs(BowlU(0, 24)) > 1e-3f || System.Math.Abs(BowlU(24, 24) - 2f) > 1e-3f)
                errs.Add("szew misy");
            why = errs.Count == 0 ? "stal ×3/×5, kamień drobniejszy i równy, bez AO 921" : string.Join("; ", errs);
            return errs.Count == 0;
        }
    }

    /// <summary>Kafelek kamienia wiru 0.41.62 (2×1), z którym 4164 porównuje swój.</summary>
    internal static class MagiaBifrostWheelBoostRules
    {
        /// <summary>
        /// MagiaBifrostPedestal4164Rules.SelfTest compares its own tiling against these two values.
        /// </summary>
        internal const float StoneScaleU = 2f;
        internal const float StoneScaleV = 1f;
    }

    /// <summary>Czysta logika 0.42.164: kafelek kamienia 2×1, normalna 0,85, tekstura kamienia z prefabów gry.</summary>
    internal static class MagiaBifrostPedestal4164Rules
    {
        /// <summary>0.42.164 — kafelek jak 0.41.62; normalna 0,85 (163).</summary>
        internal const float StoneScaleU = 2f;
        internal const float StoneScaleV = 1f;
        internal const float StoneBump = 0.85f;
        internal const bool SwirlCap = true;

        /// <summary>
        /// TryGameStoneTex searches these prefabs in order and takes the first that yields a
        /// copyable texture; SelfTest requires blackmarble_floor to come first.
        /// </summary>
        internal static readonly string[] StoneTexPrefabs =
        {
            "blackmarble_floor", "blackmarble_1x1", "blackmarble_2x2x1",
            "blackmarble_tile_floor_2x2", "blackmarble_column_2",
        };

        /// <summary>
        /// Fails if the stone tiling differs from MagiaBifrostWheelBoostRules or if the donor list
        /// does not start with blackmarble_floor.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var errs = new List<string>();
            if (Math.Abs(MagiaBifrostWheelBoostRules.StoneScaleU - StoneScaleU) > 1e-5f
                || Math.Abs(MagiaBifrostWheelBoostRules.StoneScaleV - StoneScaleV) > 1e-5f)
                errs.Add("kafel nie jak 0.41.62");
            if (StoneTexPrefabs.Length < 1 || StoneTexPrefabs[0] != "blackmarble_floor") errs.Add("dawca tekstury");
            why = errs.Count == 0 ? "wir 0.41.62, normalna 0,85, tekstura z gry albo walec" : string.Join("; ", errs);
            return errs.Count == 0;
        }
    }

    /// <summary>
    /// Builds the stone, iron and gold materials of the pedestal.
    ///
    ///   - Iron and gold: albedo recoloured per pixel; gold gets emission.
    ///   - Stone: texture copied from the game's marble pieces when available, UV 2×1.
    /// </summary>
    internal static class MagiaBifrostPedestalLook
    {
        /// <summary>
        /// Unity treats a destroyed Material as equal to null, so a getter rebuilds its material if
        /// the cached one has been destroyed.
        /// </summary>
        private static Material _stone, _iron, _gold;

        internal static Material Stone()
        {
            return _stone != null ? _stone : _stone = MagiaSzafaModel.SolidStd(Make("stone"));
        }

        internal static Material Iron()
        {
            return _iron != null ? _iron : _iron = MagiaSzafaModel.SolidStd(Make("iron"));
        }

        internal static Material Gold()
        {
            return _gold != null ? _gold : _gold = MagiaSzafaModel.SolidStd(Make("gold"));
        }

        /// <summary>Kopia materiału Custom/Piece z drewnianego elementu gry; bez niego zapasowy shader.</summary>
        private static Material BootstrapPiece()
        {
            // Walks the prefab names in order and takes the first MeshRenderer whose shared
            // material uses Custom/Piece and has a main texture.
            Material donor = null;
            foreach (var dn in new[] { "woodwall", "wood_wall_half", "wood_floor", "wood_beam", "piece_chest_wood" })
            {
                GameObject prefab = null;
                // A lookup that throws is logged and treated as a missing prefab.
                try { prefab = PrefabManager.Instance.GetPrefab(dn); }
                catch (Exception e) { MagiaLog.Site("BifrostPed.Material.Prefab", e); }
                if (prefab == null) continue;
                foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr != null ? mr.sharedMaterial : null;
                    if (m == null || m.shader == null || m.shader.name != "Custom/Piece" || m.mainTexture == null) continue;
                    donor = m;
                    break;
                }
                if (donor != null) break;
            }
            Material mat = null;
            // new Material(donor) makes a copy, so later edits do not touch the game prefab's
            // shared material.
            if (donor != null) mat = new Material(donor);
            // Falls back to the first shader Shader.Find returns when there is no donor or the
            // copied shader is unsupported on this device.
            if (mat == null || mat.shader == null || !mat.shader.isSupported)
                mat = new Material(Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Diffuse") ?? Shader.Find("Sprites/Default"));
            MagiaPieceRipple937.Zero(mat);
            return mat;
        }

        private static Material Make(string kind)
        {
            // Only "gold" and "iron" are recognised; any other kind is built as stone.
            bool gold = kind == "gold";
            bool iron = kind == "iron";
            // Własna tekstura z DLL (pierscien/walec) na materiale Custom/Piece.
            Material mat = BootstrapPiece();
            // Gold loads from the first embedded resource prefix; iron and stone share the second.
            string pras = gold ? "MagiaRuniczna.Bifrost.pierscien." : "MagiaRuniczna.Bifrost.walec.";
            Texture2D albedo = MagiaPillar.LoadTexture(pras + "albedo.png", false, true, true);
            Texture2D normal = MagiaPillar.LoadTexture(pras + "normal.png", true, true, true);
            Texture2D emi = null;
            if (gold) emi = MagiaPillar.LoadTexture(pras + "emisja.png", false, true, true);
            // Stone only: the game texture replaces the embedded albedo, and the embedded copy is
            // destroyed unless it is the same object. The normal is replaced only when the game
            // material has one; otherwise the embedded normal stays.
            if (!gold && !iron && TryGameStoneTex(out var gameAlb, out var gameNrm, out var gameStoneSrc))
            {
                if (albedo != null && !ReferenceEquals(albedo, gameAlb)) UnityEngine.Object.Destroy(albedo);
                albedo = gameAlb;
                if (gameNrm != null)
                {
                    if (normal != null && !ReferenceEquals(normal, gameNrm)) UnityEngine.Object.Destroy(normal);
                    normal = gameNrm;
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Piedestał 4164: kamień z gry (" + gameStoneSrc + ")");
            }
            // Albedo goes through these steps in order: per-kind recolour, then MagiaPillar.Opaque
            // (destroying the previous texture if a new one came back), then Repeat wrap so tiling
            // above 1 repeats, then GPU upload, then binding.
            if (albedo != null)
            {
                if (gold) EnhanceGold(albedo);
                else if (iron) EnhanceIron(albedo);
                string o8;
                var v0 = albedo;
                albedo = MagiaPillar.Opaque(v0, 1f, out o8);
                if (!ReferenceEquals(v0, albedo)) UnityEngine.Object.Destroy(v0);
                albedo.wrapMode = TextureWrapMode.Repeat;
                MagiaPillar.UploadGpu(albedo);
                mat.SetTexture("_MainTex", albedo);
                mat.mainTexture = albedo;
                // Tiling is gold 3×1, iron 2×1, and stone taken from the 4164 rules (2×1).
                mat.mainTextureScale = new Vector2(gold ? 3f : iron ? 2f : MagiaBifrostPedestal4164Rules.StoneScaleU, gold || iron ? 1f : MagiaBifrostPedestal4164Rules.StoneScaleV);
                mat.mainTextureOffset = Vector2.zero;
            }
            else
            {
                // Without albedo the material keeps whatever main texture the donor copy carried.
                MagiaRunicznaPlugin.Log?.LogWarning("Piedestał 922: brak albedo " + pras + "albedo.png (zasób jest w DLL).");
            }
            if (normal != null)
            {
                // The normal is packed, set to repeat and uploaded before binding; it is bound and
                // _NORMALMAP enabled only if the shader has _BumpMap.
                MagiaPillar.PackNormal(normal);
                normal.wrapMode = TextureWrapMode.Repeat;
                MagiaPillar.UploadGpu(normal);
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", normal);
                    mat.EnableKeyword("_NORMALMAP");
                }
            }
            // gloss is written to _Metallic and glossop to _Glossiness: gold 0.92/0.78, iron
            // 0.40/0.50, stone 0/0.12.
            float gloss = gold ? 0.92f : iron ? 0.40f : 0f;
            // Kamień: prawie bez połysku.
            float glossop = gold ? 0.78f : iron ? 0.50f : 0.12f;
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", gloss);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", glossop);
            // Bump scale is 0.12 for gold, 0.08 for iron and StoneBump (0.85) for stone.
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", gold ? 0.12f : iron ? 0.08f : MagiaBifrostPedestal4163Rules.StoneBump);
            // A white tint leaves albedo colours unshifted.
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", Color.white);
            // Clearing cutoff, offset noise and moss keeps the donor material's extra textures
            // from showing on the pedestal.
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            if (mat.HasProperty("_OffsetNoise")) mat.SetTexture("_OffsetNoise", null);
            if (mat.HasProperty("_MossTex")) mat.SetTexture("_MossTex", null);
            // Złoto świeci; z _EmissionMap mocniej, bez niej sama barwa emisji.
            if (gold)
            {
                // With g = 0.32 the emission colour is (0.384, 0.304, 0.128); with an emission map
                // it becomes (0.40, 0.3136, 0.144). _Emission gets half of whichever applies.
                float g = 0.32f;
                var go = new Color(g * 1.20f, g * 0.95f, g * 0.40f, 1f);
                if (emi != null)
                {
                    MagiaPillar.UploadGpu(emi);
                    if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", emi);
                    go = new Color(g * 1.25f, g * 0.98f, g * 0.45f, 1f);
                }
                else if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", go);
                if (mat.HasProperty("_Emission")) mat.SetColor("_Emission", go * 0.50f);
                mat.EnableKeyword("_EMISSION");
                // Replacing shaderKeywords wholesale leaves only _NORMALMAP (when a normal exists)
                // and _EMISSION, dropping keywords inherited from the donor; a failure is logged.
                try { var kw = new List<string>(); if (normal != null) kw.Add("_NORMALMAP"); kw.Add("_EMISSION"); mat.shaderKeywords = kw.ToArray(); }
                catch (Exception e) { MagiaLog.Site("BifrostPed.Material.Keywords", e); }
            }
            else
            {
                // Non-gold materials have their emission map, emission colour and keyword cleared
                // so no donor glow remains.
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_EMISSION");
                try { mat.shaderKeywords = normal != null ? new[] { "_NORMALMAP" } : new string[0]; }
                catch (Exception e) { MagiaLog.Site("BifrostPed.Material.Keywords", e); }
            }
            // Kolejka nieprzezroczysta.
            mat.renderQueue = 2000;
            return mat;
        }

        // --- 0.42.163: kamień — drobny detal z próbki ×4, średnia jasność zachowana -----
        private static void EnrichStone4163(Texture2D albedo)
        {
            // Adds fine detail to stone sampled from the texture itself, then restores the average
            // brightness. Returns without changes for null textures or when the pixel count does
            // not match width × height.
            if (albedo == null) return;
            var px = albedo.GetPixels();
            int pw = albedo.width;
            int ph = albedo.height;
            int n = px.Length;
            if (pw <= 0 || ph <= 0 || n != pw * ph) return;

            float srcMean = 0f;
            for (int i = 0; i < n; i++) srcMean += 0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b;
            srcMean /= n;

            var tmp = new float[n * 3];
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                {
                    int idx = y * pw + x;
                    // Coordinates are multiplied by 4 and wrapped, so detail repeats four times
                    // per axis; with pw=256, x=100 samples column 144.
                    var srcBase = px[y * 4 % ph * pw + x * 4 % pw];
                    float dl = 0.299f * srcBase.r + 0.587f * srcBase.g + 0.114f * srcBase.b;
                    MagiaBifrostPedestal4163Rules.EnrichPixel(px[idx].r, px[idx].g, px[idx].b, dl,
                        out float o0, out float o1, out float o2);
                    tmp[idx * 3] = o0;
                    tmp[idx * 3 + 1] = o1;
                    tmp[idx * 3 + 2] = o2;
                }

            // EnrichPixel protects each pixel's brightness; RenormMean then brings the overall
            // mean back up to the source mean before the pixels are written back with their
            // original alpha.
            MagiaBifrostPedestal4163Rules.RenormMean(tmp, n, srcMean);
            for (int i = 0; i < n; i++)
                px[i] = new Color(tmp[i * 3], tmp[i * 3 + 1], tmp[i * 3 + 2], px[i].a);
            albedo.SetPixels(px);
        }

        private static bool TryGameStoneTex(out Texture2D albedo, out Texture2D normal, out string source)
        {
            albedo = normal = null;
            source = null;
            try
            {
                // No copy is attempted when there is no graphics device.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                    return false;
                foreach (var pn in MagiaBifrostPedestal4164Rules.StoneTexPrefabs)
                {
                    GameObject pk = null;
                    try { pk = PrefabManager.Instance.GetPrefab(pn); }
                    catch (Exception e) { MagiaLog.Site("BifrostPed.StoneTex.Prefab " + pn, e); }
                    if (pk == null) continue;
                    foreach (var r in pk.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are skipped.
                        if (r == null || r is ParticleSystemRenderer) continue;
                        var mats = r.sharedMaterials;
                        if (mats == null || mats.Length == 0) continue;
                        // The first pass skips material slot 0 on renderers with several
                        // materials, so later slots are preferred; the second pass considers every
                        // slot.
                        for (int pass = 0; pass < 2; pass++)
                            for (int mi = 0; mi < mats.Length; mi++)
                            {
                                if (pass == 0 && mats.Length > 1 && mi == 0) continue;
                                var m = mats[mi];
                                if (m == null || m.shader == null) continue;
                                var sn = m.shader.name;
                                // Shaders rejected by MagiaZrodlo4120Rules or
                                // MagiaBronMat4118Rules are skipped.
                                if (MagiaZrodlo4120Rules.SkipShader(sn) || MagiaBronMat4118Rules.ParticleShader(sn)) continue;
                                // When mainTexture is null, the _MainTex property is read
                                // directly.
                                Texture mt = m.mainTexture != null ? m.mainTexture : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null);
                                var a = CopyTex(mt, linear: false);
                                if (a == null) continue;
                                Texture nt = null;
                                if (m.HasProperty("_BumpMap")) nt = m.GetTexture("_BumpMap");
                                albedo = a;
                                // Albedo is copied as sRGB and the normal as linear; normal is
                                // null when the material has no _BumpMap texture or the copy
                                // fails.
                                normal = CopyTex(nt, linear: true);
                                // Builds the prefab/object[slot]/material path that Make logs.
                                source = pn + "/" + r.gameObject.name + "[" + mi + "]/" + m.name;
                                return true;
                            }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("BifrostPed.StoneTex", e); }
            return false;
        }

        /// <summary>Kopiuje teksturę: czytelną wprost z pikseli, inną przez tymczasowy RenderTexture.</summary>
        private static Texture2D CopyTex(Texture src, bool linear)
        {
            // A readable Texture2D is copied pixel by pixel into a new RGBA32 texture without
            // mipmaps. Anything else is read back through the GPU, which needs a graphics device
            // and a size of at least 2×2, otherwise null is returned.
            if (src == null) return null;
            var s2 = src as Texture2D;
            if (s2 != null && s2.isReadable)
            {
                var t2 = new Texture2D(s2.width, s2.height, TextureFormat.RGBA32, false, linear) { name = "MR4164_" + s2.name };
                t2.wrapMode = TextureWrapMode.Repeat;
                t2.filterMode = s2.filterMode;
                t2.SetPixels(s2.GetPixels());
                t2.Apply(false, false);
                return t2;
            }
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;
            int w = src.width, h = src.height;
            if (w < 2 || h < 2) return null;
            // The temporary target uses linear or sRGB read/write to match the requested texture,
            // so the blit does not shift colour values.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            // ReadPixels reads from the active render target, so the previous target is saved and
            // restored before the temporary one is released.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tx = new Texture2D(w, h, TextureFormat.RGBA32, false, linear) { name = "MR4164_" + src.name };
            tx.wrapMode = TextureWrapMode.Repeat;
            tx.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tx.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return tx;
        }

        /// <summary>
        /// Recolours each pixel with MagiaBifrostAudit922Rules.IronPixel and keeps alpha.
        /// Apply(false, false) uploads without mipmaps and leaves the texture readable.
        /// </summary>
        private static void EnhanceIron(Texture2D albedo)
        {
            var px = albedo.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                MagiaBifrostAudit922Rules.IronPixel(c.r, c.g, c.b, out float or, out float og, out float ob);
                px[i] = new Color(or, og, ob, c.a);
            }
            albedo.SetPixels(px);
            albedo.Apply(false, false);
        }

        /// <summary>
        /// Same as EnhanceIron but uses MagiaBifrostAudit921Rules.EnhanceGoldPixel.
        /// </summary>
        private static void EnhanceGold(Texture2D albedo)
        {
            var px = albedo.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                MagiaBifrostAudit921Rules.EnhanceGoldPixel(c.r, c.g, c.b, out float or, out float og, out float ob);
                px[i] = new Color(or, og, ob, c.a);
            }
            albedo.SetPixels(px);
            albedo.Apply(false, false);
        }
    }
}
