/*
 * Builds the procedural meshes and materials for a cabinet of square cells and for a separate
 * collector pillar, both assembled from boxes through MagiaAltarModel.Mb and MagiaAltarModel.Part.
 * EnsureMats runs before every build: it copies textured materials from vanilla prefabs once
 * ZNetScene is up, and until then uses generated oak and altar stone, marking them as fallbacks.
 * While a fallback is in use, later EnsureMats calls retry the copy every two seconds of unscaled
 * time. A successful copy rebinds every live piece and every registered prefab root. Layout
 * helpers (ModuleW/H, GridOrigin, CellLocal, PlaqueLocal) share one grid formula, so Build and
 * callers placing items in cells agree on positions.
 */
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaModel
    {
        /// <summary>
        /// Child names used by the builders and by SetIngwazGlow's path lookup; renaming any of
        /// them here changes what those lookups can find.
        /// </summary>
        internal const string RootName = "SzafaModel";
        internal const string SocketName = "IngwazSocket";
        internal const string SnapL = "snap_l";
        internal const string SnapR = "snap_r";
        internal const string SnapU = "snap_u";
        internal const string SnapD = "snap_d";
        internal const string GlowName = "IngwazGlow";
        /// <summary>
        /// Set by Build (false) and BuildSimple (true), so it reflects which builder ran last.
        /// </summary>
        internal static bool UsedSimple;

        /// <summary>
        /// Cell is the side of one square cell and Gap the spacing between neighbours, so one cell
        /// pitch is 0.45 + 0.033 = 0.483, the step CellLocal uses.
        /// </summary>
        internal const float Cell = 0.45f;
        internal const float Gap = 0.033f;
        internal const float D = 0.42f;
        internal const float Post = 0.04f;
        internal const float Shelf = 0.02f;
        internal const float NicheDepth = 0f;
        internal const float BackT = 0f;
        internal const float CrownH = 0f;

        /// <summary>
        /// Footprint and total height of the collector; CollectorH sizes its box collider, and the
        /// top step built in BuildCollector ends at 1.475, below it.
        /// </summary>
        internal const float CollectorW = 0.5f;
        internal const float CollectorD = 0.5f;
        internal const float CollectorH = 1.55f;

        /// <summary>
        /// Size of the default 4 by 4 cabinet: 4 * 0.45 + 3 * 0.033 = 1.899 on each side.
        /// </summary>
        internal static float W => ModuleW(4);
        internal static float H => ModuleH(4);
        /// <summary>
        /// n cells plus n - 1 gaps; the Max keeps the gap term at zero for n = 1 (0.45) and for n =
        /// 0 (0).
        /// </summary>
        internal static float ModuleW(int cols) => cols * Cell + Mathf.Max(0, cols - 1) * Gap;
        internal static float ModuleH(int rows) => rows * Cell + Mathf.Max(0, rows - 1) * Gap;

        /// <summary>
        /// OakTint colours the generated fallback wood and the collector wood; the other colours
        /// are not read in this file.
        /// </summary>
        internal static Color OakTint = new Color(0.82f, 0.72f, 0.55f);
        internal static Color PlaqueCol = new Color(0.48f, 0.38f, 0.26f);
        internal static Color TileTint = new Color(0.88f, 0.78f, 0.6f);
        internal static Color GoldText = new Color(0.88f, 0.74f, 0.38f);
        internal static Color BrassRim = new Color(0.45f, 0.34f, 0.16f);

        /// <summary>
        /// NicheMat, CrownMat and PlaqueMat are always made as separate copies of DarkWoodMat, so
        /// changing one leaves the others and the wood unchanged.
        /// </summary>
        internal static Material DarkWoodMat, NicheMat, IronMat, PlaqueMat, CrownMat, GlowMat;

        /// <summary>
        /// Turns the glow child on or off whether root is the parent of the cabinet model or the
        /// model itself, trying the two fixed paths first.
        /// </summary>
        internal static void SetIngwazGlow(Transform root, bool on)
        {
            if (root == null) return;
            try
            {
                Transform t = root.Find("SzafaModel/IngwazSocket/IngwazGlow")
                              ?? root.Find("IngwazSocket/IngwazGlow");
                // When neither path matches, searches every descendant, inactive ones included,
                // and takes the first named GlowName; if none exists the call does nothing.
                if (t == null)
                    foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
                        if (c.name == GlowName) { t = c; break; }
                if (t != null) t.gameObject.SetActive(on);
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.SetIngwazGlow", ex); }
        }
        internal static Material StoneMat;
        /// <summary>
        /// True while the matching material is a temporary one made in EnsureMats rather than a
        /// copy taken from a vanilla prefab.
        /// </summary>
        private static bool s_woodFallback, s_stoneFallback;
        /// <summary>
        /// Unscaled time before which EnsureMats will not try again to replace a fallback, so
        /// pausing the game does not hold the retry back.
        /// </summary>
        private static float s_nextMatRetry;
        /// <summary>
        /// Generated fallback oak texture; EnsureCollectorWood falls back to it when DarkWoodMat
        /// has no texture.
        /// </summary>
        internal static UnityEngine.Texture2D WoodTex;

        /// <summary>
        /// Cached collector materials, each paired with the source it was built from so a changed
        /// source forces a rebuild.
        /// </summary>
        private static Material s_collectorWood, s_collectorStone, s_collectorWoodSrc, s_collectorStoneSrc;
        private static bool s_collectorMatLogDone;
        private static bool _diagOnce;
        private static Material s_frameMat;

        /// <summary>
        /// Returns true once a wood material exists, and false if it stays null or an exception is
        /// thrown. Callers may call it freely, since when both materials are present and no retry
        /// is due it returns at once.
        /// </summary>
        internal static bool EnsureMats()
        {
            try
            {
                // A retry is due only while a fallback is in use, the scene's prefab registry
                // exists and the two second wait has passed.
                bool reSteal = (s_woodFallback || s_stoneFallback)
                    && ZNetScene.instance != null && Time.unscaledTime >= s_nextMatRetry;
                if (DarkWoodMat != null && StoneMat != null && !reSteal) return true;
                // Pushing the next retry forward before trying keeps a failing copy from being
                // attempted on every call.
                if (reSteal) s_nextMatRetry = Time.unscaledTime + 2f;

                // Each list is searched in order and the first renderer material with a main
                // texture wins; the out string names prefab, material and shader for the log line.
                Material wood = StealVanillaMatUntouched(
                    new[] { "woodwall", "wood_wall_half", "wood_floor", "wood_floor_1x1", "piece_wall_log", "piece_chest_wood" },
                    out string woodSrc);
                Material stone = StealVanillaMatUntouched(
                    new[] { "piece_stonefloor", "stone_floor_2x2", "stone_wall_1x1", "stone_wall_2x1", "rock_4" },
                    out string stoneSrc);
                bool stoleFallback = false;
                // A copied material replaces wood only when none is set or the current one is a
                // fallback, so a material already copied from a vanilla prefab is never swapped
                // out.
                if (wood != null && (DarkWoodMat == null || s_woodFallback))
                {
                    DarkWoodMat = wood;
                    DarkWoodMat.name = "SzafaWoodVanilla";
                    // The niche, crown and plaque materials are rebuilt from the new wood so they
                    // follow the swap.
                    NicheMat = new Material(DarkWoodMat) { name = "SzafaKafelek" };
                    CrownMat = new Material(DarkWoodMat) { name = "SzafaKorona" };
                    PlaqueMat = new Material(DarkWoodMat) { name = "SzafaTabliczka" };
                    s_woodFallback = false; stoleFallback = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("Szafa 743: vanilla woodwall mat (" + woodSrc + ").");
                }
                if (stone != null && (StoneMat == null || s_stoneFallback))
                {
                    StoneMat = stone;
                    StoneMat.name = "SzafaStoneVanilla";
                    s_stoneFallback = false; stoleFallback = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("Szafa 743: vanilla stone mat (" + stoneSrc + ").");
                }
                // Reached when a copy failed, usually before the game world has loaded;
                // MakeMaterials is called first so the altar's stone material can serve as the
                // stone fallback.
                if (DarkWoodMat == null || StoneMat == null)
                {
                    if (!MagiaAltarModel.MakeMaterials())
                        MagiaLog.Once("szafa.altar.mats", "Szafa: brak materiałów ołtarza – fallback.", LogLevel.Warning);
                    // The first shader found is used; with none of the three available no material
                    // can be made and the method returns false.
                    Shader sh = Shader.Find("Custom/Piece")
                                ?? Shader.Find("Legacy Shaders/VertexLit")
                                ?? Shader.Find("Standard");
                    if (sh == null) return false;
                    if (DarkWoodMat == null)
                    {
                        var woodTex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "SzafaOakTex" };
                        woodTex.wrapMode = TextureWrapMode.Repeat;
                        woodTex.filterMode = FilterMode.Trilinear;
                        woodTex.anisoLevel = 2;
                        // Szafa743 fallback wood: light oak texture + warm tint (not mahogany)
                        WoodTex = woodTex;
                        // SmokedOak yields four bytes per pixel, RGBA, which the loop packs into
                        // Color32 values; the array must hold 256 * 256 * 4 bytes.
                        byte[] px = MagiaAltarTexGen.SmokedOak(256);
                        var c32 = new Color32[256 * 256];
                        for (int i = 0; i < c32.Length; i++)
                            c32[i] = new Color32(px[i * 4], px[i * 4 + 1], px[i * 4 + 2], px[i * 4 + 3]);
                        WoodTex.SetPixels32(c32);
                        // Builds the mip chain and then frees the CPU copy of the pixels, so the
                        // texture cannot be read or written from script afterwards.
                        WoodTex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                        DarkWoodMat = new Material(sh) { name = "SzafaOakFallback", renderQueue = 2000 };
                        DarkWoodMat.mainTexture = WoodTex;
                        if (DarkWoodMat.HasProperty("_MainTex"))
                            DarkWoodMat.SetTexture("_MainTex", WoodTex);
                        if (DarkWoodMat.HasProperty("_Color"))
                            DarkWoodMat.SetColor("_Color", OakTint);
                        NicheMat = new Material(DarkWoodMat) { name = "SzafaKafelek" };
                        CrownMat = new Material(DarkWoodMat) { name = "SzafaKorona" };
                        PlaqueMat = new Material(DarkWoodMat) { name = "SzafaTabliczka" };
                        // Marking the fallback is what makes later calls retry a vanilla copy and,
                        // once it succeeds, replace this material.
                        s_woodFallback = true;
                        MagiaLog.Once("szafa.fb.wood", "Szafa 743: tymczasowe drewno do czasu wczytania gry (podmiana później – to normalne).", LogLevel.Info);
                    }
                    if (StoneMat == null)
                    {
                        // fallback = kamień ołtarza, nie ciemny vanillowy blok.
                        Material altarStone = MagiaAltarModel.StoneMat;
                        if (altarStone != null)
                            StoneMat = new Material(altarStone) { name = "SzafaStoneFb" };
                        else
                            StoneMat = new Material(sh) { name = "SzafaStoneFb",
                                                          color = new Color(0.35f, 0.34f, 0.32f) };
                        // A stone fallback is also marked, even when it is a copy of the altar's
                        // stone, so it gets replaced later in the same way.
                        s_stoneFallback = true;
                        MagiaLog.Once("szafa.fb.stone", "Szafa 743: tymczasowy kamień do czasu wczytania gry (podmiana później – to normalne).", LogLevel.Info);
                    }
                }
                // IronMat is made only while it is null, so a later swap of DarkWoodMat leaves it
                // as it was.
                if (IronMat == null && DarkWoodMat != null)
                    IronMat = new Material(DarkWoodMat) { name = "SzafaRamka" };
                // Live pieces and registered prefab roots still hold the previous materials by
                // reference, so they are reassigned right after a successful copy.
                if (stoleFallback) RebindLiveSzafaMats();
                return DarkWoodMat != null;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.EnsureMats", ex); return false; }
        }

        /// <summary>
        /// Cabinet prefab roots that RebindLiveSzafaMats repaints; a root destroyed by Unity
        /// compares equal to null and is dropped on the next rebind.
        /// </summary>
        private static readonly System.Collections.Generic.List<Transform> s_prefabRoots = new System.Collections.Generic.List<Transform>();

        internal static bool CollectorStoneIsProceduralPolicy = true;
        /// <summary>
        /// Ignores null and adds each root at most once.
        /// </summary>
        internal static void RegisterPrefabRoot(Transform root)
        {
            if (root == null) return;
            if (!s_prefabRoots.Contains(root)) s_prefabRoots.Add(root);
        }

        /// <summary>
        /// Repaints, in order, every cabinet piece MagiaSzafaPiece.All returns, every collector
        /// piece in the scene, then the registered cabinet and collector prefab roots.
        /// </summary>
        internal static void RebindLiveSzafaMats()
        {
            try
            {
                foreach (MagiaSzafaPiece p in MagiaSzafaPiece.All())
                {
                    if (p == null) continue;
                    ApplyMatsOn(p.transform);
                }
                // FindObjectsOfType returns only active objects, so inactive collectors are picked
                // up only if their root was registered.
                foreach (MagiaSzafaCollectorPiece cp in Object.FindObjectsOfType<MagiaSzafaCollectorPiece>())
                {
                    if (cp == null) continue;
                    ApplyCollectorMatsOn(cp.transform);
                }
                // Walks backwards so RemoveAt on a destroyed root does not skip the next entry.
                for (int i = s_prefabRoots.Count - 1; i >= 0; i--)
                {
                    Transform t = s_prefabRoots[i];
                    if (t == null) { s_prefabRoots.RemoveAt(i); continue; }
                    ApplyMatsOn(t);
                }
                for (int i = s_collectorPrefabRoots.Count - 1; i >= 0; i--)
                {
                    Transform t = s_collectorPrefabRoots[i];
                    if (t == null) { s_collectorPrefabRoots.RemoveAt(i); continue; }
                    ApplyCollectorMatsOn(t);
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.RebindLive", ex); }
        }

        /// <summary>
        /// Picks one material per renderer from substrings of its name, checked in order and
        /// case-insensitive, and uses DarkWoodMat whenever no test matches or the matching material
        /// is null.
        /// </summary>
        internal static void ApplyMatsOn(Transform root)
        {
            if (root == null || DarkWoodMat == null) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.name ?? "";
                Material m = DarkWoodMat;
                if (n.IndexOf("Blat", System.StringComparison.OrdinalIgnoreCase) >= 0 && StoneMat != null) m = StoneMat;
                else if (n.IndexOf("Kafel", System.StringComparison.OrdinalIgnoreCase) >= 0 && NicheMat != null) m = NicheMat;
                else if (n.IndexOf("Tablicz", System.StringComparison.OrdinalIgnoreCase) >= 0 && PlaqueMat != null) m = PlaqueMat;
                else if (n.IndexOf("Korona", System.StringComparison.OrdinalIgnoreCase) >= 0 && CrownMat != null) m = CrownMat;
                else if (NicheMat != null && n.IndexOf("Kafle", System.StringComparison.OrdinalIgnoreCase) >= 0) m = NicheMat;
                // sharedMaterial is set, so the material is shared rather than copied per
                // renderer, and a later swap in EnsureMats shows up only after another rebind.
                try { r.sharedMaterial = m; }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.ApplyMatsOn", ex); }
            }
        }

        /// <summary>
        /// Collector prefab roots, kept like s_prefabRoots and repainted with ApplyCollectorMatsOn
        /// instead.
        /// </summary>
        private static readonly System.Collections.Generic.List<Transform> s_collectorPrefabRoots = new System.Collections.Generic.List<Transform>();

        internal static void RegisterCollectorPrefabRoot(Transform root)
        {
            if (root == null) return;
            if (!s_collectorPrefabRoots.Contains(root)) s_collectorPrefabRoots.Add(root);
        }

        /// <summary>
        /// Cache from a source material to its Standard-shader copy; the key keeps the source alive
        /// for as long as the process runs.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Material, Material> s_std = new System.Collections.Generic.Dictionary<Material, Material>();

        /// <summary>
        /// Only materials on the legacy VertexLit shader are converted; any other material, null,
        /// or a missing or unsupported Standard shader returns the input unchanged.
        /// </summary>
        internal static Material SolidStd(Material src)
        {
            if (src == null || src.shader == null || src.shader.name != "Legacy Shaders/VertexLit") return src;
            // A cached entry destroyed by Unity compares equal to null here, so a new copy is
            // built and replaces it.
            if (s_std.TryGetValue(src, out Material cached) && cached != null) return cached;
            Shader std = Shader.Find("Standard");
            if (std == null || !std.isSupported) return src;
            var m = new Material(std) { name = src.name + "_Std", renderQueue = 2000 };
            try
            {
                m.mainTexture = src.mainTexture;
                m.mainTextureScale = src.mainTextureScale;
                m.mainTextureOffset = src.mainTextureOffset;
                if (src.HasProperty("_Color")) m.SetColor("_Color", src.GetColor("_Color"));
                m.SetFloat("_Metallic", 0f);
                m.SetFloat("_Glossiness", 0.05f);
                // Mode 0 with depth writes on and all three alpha keywords off gives an opaque
                // Standard material.
                m.SetFloat("_Mode", 0f);
                m.SetInt("_ZWrite", 1);
                m.DisableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.DisableKeyword("_ALPHATEST_ON");
                if (src.HasProperty("_Emission"))
                {
                    Color em = src.GetColor("_Emission");
                    // Emission is carried over only when some channel is above 0.01, so a black or
                    // near-black emission stays off.
                    if (em.maxColorComponent > 0.01f)
                    {
                        m.SetColor("_EmissionColor", em);
                        m.EnableKeyword("_EMISSION"); // bez keyworda emisja na Standard milczy
                    }
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.SolidStd", ex); return src; }
            s_std[src] = m;
            return m;
        }

        /// <summary>
        /// Gives every renderer under root the collector wood, except renderers whose name contains
        /// Blat, which get the stone; stone falls back to wood when no altar stone exists.
        /// </summary>
        internal static void ApplyCollectorMatsOn(Transform root)
        {
            if (root == null) return;
            // Continues when EnsureMats failed but a wood material is still set from before.
            if (!EnsureMats() && DarkWoodMat == null) return;
            Material wood = SolidStd(EnsureCollectorWood());
            Material stone = SolidStd(EnsureCollectorStone()) ?? wood;
            if (wood == null)
            {
                MagiaLog.Once("kolektor.mat.null", "Kolektor752: DarkWoodMat null – maty nie nałożone (biały).", LogLevel.Warning);
                return;
            }
            // The per-renderer report of shader and texture is built only on the first call that
            // gets this far, then never again.
            System.Text.StringBuilder diag = s_collectorMatLogDone ? null : new System.Text.StringBuilder();
            diag?.Append("Kolektor752-MAT:");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.name ?? "";
                Material m = wood;
                if (n.IndexOf("Blat", System.StringComparison.OrdinalIgnoreCase) >= 0 && stone != null) m = stone;
                // This pass overrides whatever material each part was built with, so in
                // BuildCollector only the Blat renderers keep a stone material.
                try { r.sharedMaterial = m; }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.ApplyCollectorMatsOn", ex); }
                if (diag == null) continue;
                string shaderName = "?";
                string texName = "null";
                try
                {
                    Material sm = r.sharedMaterial;
                    shaderName = sm != null && sm.shader != null ? sm.shader.name : "null";
                    if (sm != null)
                    {
                        Texture tex = sm.HasProperty("_MainTex") ? sm.GetTexture("_MainTex") : sm.mainTexture;
                        texName = tex != null ? tex.name : "null";
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.ApplyCollectorMatsOn#diag", ex); }
                diag.Append(' ').Append(n).Append('=').Append(shaderName).Append('/').Append(texName);
            }
            if (diag != null)
            {
                s_collectorMatLogDone = true;
                MagiaRunicznaPlugin.Log?.LogInfo(diag.ToString());
            }
        }

        /// <summary>
        /// When DarkWoodMat is not on a shader named Custom/Piece it is used as is, and the cache
        /// is pointed at it.
        /// </summary>
        private static Material EnsureCollectorWood()
        {
            if (DarkWoodMat == null) return null;
            try
            {
                string shaderName = DarkWoodMat.shader != null ? DarkWoodMat.shader.name : "";
                if (shaderName.IndexOf("Custom/Piece", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    s_collectorWoodSrc = DarkWoodMat;
                    s_collectorWood = DarkWoodMat;
                    return s_collectorWood;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.CollectorWood#reuse", ex); }
            // The built copy is reused only while the wood it came from is unchanged; the last
            // check excludes the case where the cache holds DarkWoodMat itself from the branch
            // above.
            if (s_collectorWood != null && s_collectorWoodSrc == DarkWoodMat && s_collectorWood != DarkWoodMat)
                return s_collectorWood;
            s_collectorWoodSrc = DarkWoodMat;
            // The texture is read from _MainTex, then mainTexture, then the generated oak, so the
            // copy stays textured even when the source is not.
            Texture tex = null;
            try
            {
                if (DarkWoodMat.HasProperty("_MainTex")) tex = DarkWoodMat.GetTexture("_MainTex");
                if (tex == null) tex = DarkWoodMat.mainTexture;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.CollectorWood#tex", ex); }
            if (tex == null) tex = WoodTex;
            // Prefers VertexLit, which SolidStd in ApplyCollectorMatsOn later turns into a
            // Standard copy, and uses the wood's own shader only if neither built-in shader is
            // found.
            Shader sh = Shader.Find("Legacy Shaders/VertexLit") ?? Shader.Find("Standard") ?? DarkWoodMat.shader;
            s_collectorWood = new Material(sh) { name = "KolektorWood750", renderQueue = 2000 };
            if (tex != null)
            {
                s_collectorWood.mainTexture = tex;
                if (s_collectorWood.HasProperty("_MainTex"))
                    s_collectorWood.SetTexture("_MainTex", tex);
            }
            if (s_collectorWood.HasProperty("_Color"))
                s_collectorWood.SetColor("_Color", OakTint);
            // MakeMatte changes this same instance, renaming it and setting its tiling to 2.6 on
            // each axis.
            MakeMatte(s_collectorWood, "KolektorWood750", 2.6f);
            return s_collectorWood;
        }

        /// <summary>
        /// Asks the altar model for its materials on every call and rebuilds the matte copy only
        /// when the altar's stone instance has changed; it returns null while there is no altar
        /// stone.
        /// </summary>
        private static Material EnsureCollectorStone()
        {
            MagiaAltarModel.MakeMaterials();
            Material altarStone = MagiaAltarModel.StoneMat;
            if (altarStone == null) return null;
            if (s_collectorStone != null && s_collectorStoneSrc == altarStone) return s_collectorStone;
            s_collectorStoneSrc = altarStone;
            s_collectorStone = new Material(altarStone) { name = "KolektorStone796", renderQueue = 2000 };
            MakeMatte(s_collectorStone, "KolektorStone796", 1.6f);
            return s_collectorStone;
        }

        /// <summary>
        /// Wraps EnsureCollectorStone so an exception is logged and turned into null instead of
        /// reaching the caller.
        /// </summary>
        internal static Material PeekCollectorStoneForTest()
        {
            try { return EnsureCollectorStone(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.PeekCollectorStone", ex); return null; }
        }

        /// <summary>
        /// Changes src in place and returns the same instance, so callers must pass a material they
        /// own. Each property is set only if the shader has it, which covers both Standard and
        /// legacy specular shaders.
        /// </summary>
        internal static Material MakeMatte(Material src, string name, float texScale)
        {
            if (src == null) return null;
            Material m = src;
            m.name = name;
            try
            {
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
                if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.01f);
                if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.08f, 0.07f, 0.06f, 1f));
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
                if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0f);
                // With the keyword off, a Standard material ignores its emission colour even if
                // some other code sets it later.
                try { m.DisableKeyword("_EMISSION"); }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.MakeMatte#emis", ex); }
                // Tiling is set both through mainTextureScale and on _MainTex by name, so either
                // way of reading the texture scale sees the new value.
                m.mainTextureScale = new Vector2(texScale, texScale);
                if (m.HasProperty("_MainTex"))
                {
                    try { m.SetTextureScale("_MainTex", new Vector2(texScale, texScale)); }
                    catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.MakeMatte#scale", ex); }
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.MakeMatte", ex); }
            return m;
        }

        /// <summary>
        /// Pulls the colour 72 percent of the way toward tint, then scales it by boost and adds a
        /// small warm offset. Example: grey 0.5 with OakTint and boost 1.1 gives about (0.883,
        /// 0.784, 0.630), with alpha forced to 1.
        /// </summary>
        internal static void LiftWoodColor(Material m, Color tint, float boost)
        {
            if (m == null) return;
            try
            {
                if (m.HasProperty("_Color"))
                {
                    Color c = Color.Lerp(m.GetColor("_Color"), tint, 0.72f);
                    c = new Color(Mathf.Clamp01(c.r * boost + 0.08f),
                                  Mathf.Clamp01(c.g * boost + 0.06f),
                                  Mathf.Clamp01(c.b * boost + 0.04f), 1f);
                    m.SetColor("_Color", c);
                }
                else
                {
                    // Shaders without _Color just take the tint unchanged through the color
                    // property.
                    m.color = tint;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.LiftWoodColor", ex); }
        }

        /// <summary>
        /// Returns a copy of the first textured material found, searching the prefabs in list order
        /// and then each renderer's materials. The copy lets callers rename or edit it without
        /// touching the prefab's shared material. It returns null, with source null, when the
        /// registry is missing or nothing matches.
        /// </summary>
        internal static Material StealVanillaMat(string[] names, out string source)
        {
            source = null;
            if (names == null) return null;
            foreach (string prefabName in names)
            {
                GameObject prefab = null;
                try
                {
                    if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Steal#" + prefabName, ex); }
                // A name the registry does not know, or a failed lookup, only skips that entry.
                if (prefab == null) continue;
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    Material[] mats = r.sharedMaterials;
                    if (mats == null) continue;
                    foreach (Material mat in mats)
                    {
                        if (mat == null || mat.shader == null) continue;
                        Texture tex = null;
                        if (mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex");
                        if (tex == null) tex = mat.mainTexture;
                        if (tex == null) continue;
                        var copy = new Material(mat) { name = "SzafaSteal" };
                        source = prefabName + "/" + mat.name + "/" + mat.shader.name;
                        return copy;
                    }
                }
            }
            return null;
        }

        internal static Material StealVanillaDarkWood(out string source)
        {
            // Same search as StealVanillaMat over a fixed list of wood and chest prefabs.
            return StealVanillaMat(new[] { "woodwall", "wood_wall_half", "wood_floor", "piece_chest_wood", "piece_chest" }, out source);
        }

        /// <summary>
        /// Same search and copy as StealVanillaMat; only the copy's name differs. EnsureMats relies
        /// on this method.
        /// </summary>
        internal static Material StealVanillaMatUntouched(string[] names, out string source)
        {
            source = null;
            if (names == null) return null;
            foreach (string prefabName in names)
            {
                GameObject prefab = null;
                try
                {
                    if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.StealUntouched#" + prefabName, ex); }
                if (prefab == null) continue;
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    Material[] mats = r.sharedMaterials;
                    if (mats == null) continue;
                    foreach (Material mat in mats)
                    {
                        if (mat == null || mat.shader == null) continue;
                        Texture tex = null;
                        if (mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex");
                        if (tex == null) tex = mat.mainTexture;
                        if (tex == null) continue;
                        var copy = new Material(mat) { name = "SzafaWoodCopy" };
                        source = prefabName + "/" + mat.name + "/" + mat.shader.name;
                        return copy;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Logs the cabinet's renderers next to the vanilla woodwall prefab's renderers, at most
        /// once per run.
        /// </summary>
        internal static void LogCompareWoodwall(GameObject szafaRoot)
        {
            if (_diagOnce || szafaRoot == null) return;
            // The flag is set before any work, so an exception also stops later calls from
            // repeating the dump.
            _diagOnce = true;
            try
            {
                GameObject woodwall = null;
                try
                {
                    if (ZNetScene.instance != null) woodwall = ZNetScene.instance.GetPrefab("woodwall");
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag#wood", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo("Szafa740-DIAG begin");
                DumpRenderers("szafa", szafaRoot.GetComponentsInChildren<Renderer>(true));
                if (woodwall != null)
                    DumpRenderers("woodwall-prefab", woodwall.GetComponentsInChildren<Renderer>(true));
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("Szafa740-DIAG: woodwall prefab null");
                MagiaRunicznaPlugin.Log?.LogInfo("Szafa740-DIAG end");
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.LogCompare", ex); }
        }

        /// <summary>
        /// Writes one line per renderer; each property is read in its own try so one failing read
        /// leaves a placeholder instead of dropping the line.
        /// </summary>
        private static void DumpRenderers(string tag, Renderer[] rs)
        {
            if (rs == null) return;
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                Material mat = r.sharedMaterial;
                string shaderName = mat != null && mat.shader != null ? mat.shader.name : "?";
                string matName = mat != null ? mat.name : "?";
                string color = "?";
                try
                {
                    if (mat != null && mat.HasProperty("_Color")) color = mat.GetColor("_Color").ToString();
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag#col", ex); }
                string texName = "null";
                int texW = 0, texH = 0;
                try
                {
                    Texture tex = null;
                    if (mat != null && mat.HasProperty("_MainTex")) tex = mat.GetTexture("_MainTex");
                    if (tex == null && mat != null) tex = mat.mainTexture;
                    if (tex != null)
                    {
                        texName = tex.name;
                        texW = tex.width;
                        texH = tex.height;
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag", ex); }
                string emission = "?";
                try
                {
                    if (mat != null && mat.HasProperty("_EmissionColor")) emission = mat.GetColor("_EmissionColor").ToString();
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag#emis", ex); }
                bool recvShadows = false;
                try { recvShadows = r.receiveShadows; }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag#recv", ex); }
                string meshInfo = "?";
                try
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh != null)
                    {
                        // Reports the normal and tangent counts, or NO_NORMALS when the mesh has
                        // none.
                        Vector3[] normals = mesh.normals;
                        meshInfo = normals != null && normals.Length != 0
                            ? "yes n=" + normals.Length + " tan=" + (mesh.tangents != null ? mesh.tangents.Length : 0)
                            : "NO_NORMALS";
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Diag", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo("Szafa740-DIAG " + tag + "/" + r.name + " mat=" + matName + " shader=" + shaderName
                    + " _Color=" + color + " _MainTex=" + texName + " " + texW + "x" + texH + " emis=" + emission
                    + " recvShadows=" + recvShadows + " mesh=" + meshInfo);
            }
        }

        /// <summary>
        /// Logs a warning for a renderer whose shared material has no main texture; a renderer
        /// without a material is skipped silently.
        /// </summary>
        internal static void WarnIfNoMainTex(Renderer r, string where)
        {
            try
            {
                if (r == null || r.sharedMaterial == null) return;
                Material mat = r.sharedMaterial;
                Texture tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : mat.mainTexture;
                if (tex == null)
                    MagiaRunicznaPlugin.Log?.LogWarning("Szafa: renderer bez _MainTex – " + where + " (mat " + mat.name
                        + ", shader " + (mat.shader != null ? mat.shader.name : "?") + ")");
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.WarnMainTex", ex); }
        }

        /// <summary>
        /// Origin of the default 4 by 4 grid.
        /// </summary>
        internal static void GridOrigin(out float x0, out float y0, out float gridW, out float gridH)
        {
            GridOrigin(4, 4, out x0, out y0, out gridW, out gridH);
        }

        /// <summary>
        /// Column or row counts below 1 become 4. x0 is the left edge, so the grid is centred on
        /// the root in x; y0 is 0, so the grid stands on the root's origin. For 4 by 4, gridW =
        /// gridH = 1.899 and x0 = -0.9495.
        /// </summary>
        internal static void GridOrigin(int cols, int rows, out float x0, out float y0, out float gridW, out float gridH)
        {
            if (cols < 1) cols = 4;
            if (rows < 1) rows = 4;
            gridW = ModuleW(cols);
            gridH = ModuleH(rows);
            x0 = -gridW * 0.5f;
            y0 = 0f;
        }

        internal static Vector3 CellLocal(int index) => CellLocal(index, 4, 4);

        /// <summary>
        /// Index runs across a row and then down, with index 0 at the top, because row counts up
        /// from the bottom.
        /// </summary>
        internal static Vector3 CellLocal(int index, int cols, int rows)
        {
            if (cols < 1) cols = 4;
            if (rows < 1) rows = 4;
            int col = index % cols;
            int row = rows - 1 - index / cols;
            GridOrigin(cols, rows, out float x0, out float y0, out float gridW, out float gridH);
            // The x is mirrored, so column 0 sits on the positive side; 0.225 is half a cell and
            // 0.483 the pitch. Example for index 5 in 4 by 4: col 1, row 2, x = -(-0.9495 + 0.225
            // + 0.483) = 0.2415, y = 0.225 + 2 * 0.483 = 1.191.
            float x = -(x0 + 0.225f + col * 0.483f);
            float y = y0 + 0.225f + row * 0.483f;
            float z = 0.214f;
            return new Vector3(x, y, z);
        }

        internal static Vector3 PlaqueLocal(int index) => PlaqueLocal(index, 4, 4);

        /// <summary>
        /// Sits 0.189 below its cell's centre and 0.002 further out in z, so it lands near the
        /// cell's lower edge just in front of it.
        /// </summary>
        internal static Vector3 PlaqueLocal(int index, int cols, int rows)
        {
            Vector3 c = CellLocal(index, cols, rows);
            return new Vector3(c.x, c.y - 0.189f, c.z + 0.002f);
        }

        internal static GameObject Build(Transform parent, int layer) => Build(parent, layer, 4, 4);

        /// <summary>
        /// Uses BuildSimple whenever EnsureMats fails, so a model is always returned. Otherwise
        /// builds one mesh of cell tiles and one mesh for the back, sides, top and bottom. It then
        /// adds snap points and a collider, and sets every renderer to cast and receive shadows.
        /// </summary>
        internal static GameObject Build(Transform parent, int layer, int cols, int rows)
        {
            UsedSimple = false;
            if (!EnsureMats()) return BuildSimple(parent, layer, cols, rows);
            if (cols < 1) cols = 4;
            if (rows < 1) rows = 4;
            float w = ModuleW(cols);
            float h = ModuleH(rows);
            var root = new GameObject(RootName) { layer = layer };
            root.transform.SetParent(parent, false);

            var tiles = new MagiaAltarModel.Mb { Tile = 2.4f };
            for (int i = 0; i < cols * rows; i++)
            {
                Vector3 c = CellLocal(i, cols, rows);
                // Tiles are 0.44775 wide, slightly less than the 0.45 cell, so neighbouring tiles
                // do not touch, and each is D deep and centred on z = 0.
                tiles.Box(new Vector3(c.x, c.y, 0f), new Vector3(0.44775f, 0.44775f, D), Quaternion.identity);
            }
            MagiaAltarModel.Part(root.transform, "Kafle", tiles.ToMesh("SzafaKafle"), NicheMat ?? DarkWoodMat, layer);

            var body = new MagiaAltarModel.Mb { Tile = 2.2f };
            // The back panel is 0.036 thick, centred at -0.192, so it spans from -0.21 to -0.174,
            // just inside the 0.42 depth.
            float backZ = -0.192f;
            body.Box(new Vector3(0f, h * 0.5f, backZ), new Vector3(w + Shelf, h + Shelf, 0.036f), Quaternion.identity);
            // The side panels sit 0.012 beyond the grid edge, and the top and bottom shelves 0.012
            // above and below it, so they frame the grid without overlapping the tiles.
            float sideX = w * 0.5f + 0.012f;
            body.Box(new Vector3(-sideX, h * 0.5f, 0f), new Vector3(0.028f, h + Shelf, 0.43f), Quaternion.identity);
            body.Box(new Vector3(sideX, h * 0.5f, 0f), new Vector3(0.028f, h + Shelf, 0.43f), Quaternion.identity);
            body.Box(new Vector3(0f, h + 0.012f, 0f), new Vector3(w + Post, 0.028f, 0.43f), Quaternion.identity);
            body.Box(new Vector3(0f, -0.012f, 0f), new Vector3(w + Post, 0.028f, 0.43f), Quaternion.identity);
            MagiaAltarModel.Part(root.transform, "Korpus", body.ToMesh("SzafaKorpus"), DarkWoodMat ?? NicheMat, layer);

            // Empty child transforms at the middle of the left and right edges and the centres of
            // the top and bottom, at z = 0.
            AddSnap(root.transform, SnapL, new Vector3(-w * 0.5f, h * 0.5f, 0f));
            AddSnap(root.transform, SnapR, new Vector3(w * 0.5f, h * 0.5f, 0f));
            AddSnap(root.transform, SnapU, new Vector3(0f, h, 0f));
            AddSnap(root.transform, SnapD, new Vector3(0f, 0f, 0f));

            // The collider covers the w by h by D grid volume only, not the side panels outside
            // it.
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, h * 0.5f, 0f);
            col.size = new Vector3(w, h, D);

            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                WarnIfNoMainTex(r, r.name);
                try
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    r.receiveShadows = true;
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Build#ren", ex); }
            }
            LogCompareWoodwall(root);
            return root;
        }

        internal static GameObject BuildSimple(Transform parent, int layer) => BuildSimple(parent, layer, 4, 4);

        /// <summary>
        /// Fallback model: a single w by h by D box with the same collider as Build. EnsureMats is
        /// still called here so the box gets the wood or the fallback material when one is
        /// available.
        /// </summary>
        internal static GameObject BuildSimple(Transform parent, int layer, int cols, int rows)
        {
            UsedSimple = true;
            var root = new GameObject(RootName) { layer = layer };
            root.transform.SetParent(parent, false);
            EnsureMats();
            float w = ModuleW(cols < 1 ? 4 : cols);
            float h = ModuleH(rows < 1 ? 4 : rows);
            var mb = new MagiaAltarModel.Mb { Tile = 2.4f };
            mb.Box(new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, D), Quaternion.identity);
            MagiaAltarModel.Part(root.transform, "Prosty", mb.ToMesh("SzafaProsty"), DarkWoodMat ?? MagiaAltarModel.DarkMat, layer);
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, h * 0.5f, 0f);
            col.size = new Vector3(w, h, D);
            return root;
        }

        /// <summary>
        /// Builds the collector: a body with five horizontal slats on its front, a wider top slab
        /// with two smaller steps, and the decorative frame and stone from OzdobyKolektora. The
        /// root is then registered for rebinding and painted by ApplyCollectorMatsOn.
        /// </summary>
        internal static GameObject BuildCollector(Transform parent, int layer)
        {
            EnsureMats();
            var root = new GameObject("KolektorModel") { layer = layer };
            root.transform.SetParent(parent, false);
            float bodyH = 1.2f;
            // With bodyH 1.2 and Post 0.04, the body is centred at 0.64 so its bottom rests at
            // Post. The slab is centred at 1.29 and its top surface is at 1.34.
            float bodyY = bodyH * 0.5f + Post;
            float topT = 0.1f;
            float topY = bodyH + Post + topT * 0.5f;

            var body = new MagiaAltarModel.Mb { Tile = 2.6f };
            body.Box(new Vector3(0f, bodyY, 0f), new Vector3(CollectorW, bodyH, CollectorD), Quaternion.identity);
            for (int i = 0; i < 5; i++)
            {
                // The slats are centred at 0.24, 0.40, 0.56, 0.72 and 0.88. At z = 0.262 they
                // stand out from the body face, which is at CollectorD / 2 = 0.25.
                float y = bodyY - 0.4f + i * 0.16f;
                body.Box(new Vector3(0f, y, 0.262f), new Vector3(0.36f, 0.05f, 0.024f), Quaternion.identity);
            }
            MagiaAltarModel.Part(root.transform, "Korpus", body.ToMesh("KolektorKorpus"), EnsureCollectorWood() ?? DarkWoodMat, layer);

            var top = new MagiaAltarModel.Mb { Tile = 1.6f };
            top.Box(new Vector3(0f, topY, 0f), new Vector3(0.56f, topT, 0.56f), Quaternion.identity);
            float topSurface = topY + topT * 0.5f;
            // The two steps are centred 0.06 and 0.11 above the slab, so the top step ends at
            // 1.475.
            top.Box(new Vector3(0f, topSurface + 0.06f, 0f), new Vector3(0.34f, 0.05f, 0.34f), Quaternion.identity);
            top.Box(new Vector3(0f, topSurface + 0.11f, 0f), new Vector3(0.26f, 0.05f, 0.26f), Quaternion.identity);
            OzdobyKolektora(root.transform, layer, bodyY, bodyH);
            MagiaAltarModel.Part(root.transform, "Blat", top.ToMesh("KolektorBlat"),
                EnsureCollectorStone() ?? EnsureCollectorWood() ?? StoneMat ?? DarkWoodMat, layer);

            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, CollectorH * 0.5f, 0f);
            col.size = new Vector3(0.6f, CollectorH, 0.6f);

            // Registering before painting lets a later EnsureMats swap repaint this prefab too.
            RegisterCollectorPrefabRoot(root.transform);
            ApplyCollectorMatsOn(root.transform);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                WarnIfNoMainTex(r, r.name);
                try
                {
                    r.receiveShadows = true;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaSzafaModel.Collector#ren", ex); }
            }
            return root;
        }

        /// <summary>
        /// Built once from IronMat, or from wood when it is null, with its colour scaled to 55
        /// percent, and then kept even if those materials change.
        /// </summary>
        private static Material FrameMat()
        {
            if (s_frameMat != null) return s_frameMat;
            Material src = IronMat ?? DarkWoodMat;
            if (src == null) return null;
            s_frameMat = new Material(src) { name = "SzafaRama423" };
            try
            {
                if (s_frameMat.HasProperty("_Color"))
                    s_frameMat.SetColor("_Color", s_frameMat.GetColor("_Color") * 0.55f);
            }
            catch (System.Exception ex) { MagiaLog.Site("Szafa423.Rama", ex); }
            return s_frameMat;
        }

        /// <summary>
        /// Adds four corner posts of 0.07 at the body corners, two bands at 22 and 78 percent of
        /// the body height, and a diamond on the front. It also adds a stone plinth at Post and a
        /// smaller stone diamond in front of the frame diamond. Any exception is logged, so the
        /// collector is still built without them.
        /// </summary>
        private static void OzdobyKolektora(Transform root, int layer, float bodyY, float bodyH)
        {
            try
            {
                float w = CollectorW;
                float d = CollectorD;
                float post = 0.07f;
                var frame = new MagiaAltarModel.Mb { Tile = 2.4f };
                foreach (Vector2 corner in new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f) })
                    frame.Box(new Vector3(corner.x * (w * 0.5f), bodyY, corner.y * (d * 0.5f)), new Vector3(post, bodyH, post), Quaternion.identity);
                foreach (float frac in new[] { 0.22f, 0.78f })
                    frame.Box(new Vector3(0f, Post + bodyH * frac, 0f), new Vector3(w + 0.025f, 0.05f, d + 0.025f), Quaternion.identity);
                float emblemY = Post + bodyH * 0.55f;
                float emblemZ = d * 0.5f + Shelf;
                // A 0.2 square turned 45 degrees about z gives the diamond, centred at height 0.70
                // and at z 0.27, just in front of the body face.
                frame.Box(new Vector3(0f, emblemY, emblemZ), new Vector3(0.2f, 0.2f, Shelf), Quaternion.Euler(0f, 0f, 45f));
                MagiaAltarModel.Part(root, "Rama423", frame.ToMesh("KolektorRama423"), FrameMat() ?? DarkWoodMat, layer);

                var stone = new MagiaAltarModel.Mb { Tile = 1.4f };
                stone.Box(new Vector3(0f, Post, 0f), new Vector3(w + 0.1f, 0.08f, d + 0.1f), Quaternion.identity);
                // The stone diamond is 0.014 further out than the frame diamond and about half its
                // size, so it shows in front of it.
                stone.Box(new Vector3(0f, emblemY, emblemZ + 0.014f), new Vector3(0.11f, 0.11f, 0.012f), Quaternion.Euler(0f, 0f, 45f));
                MagiaAltarModel.Part(root, "Kamien423", stone.ToMesh("KolektorKamien423"), StoneMat ?? EnsureCollectorStone() ?? DarkWoodMat, layer);
            }
            catch (System.Exception ex) { MagiaLog.Site("Kolektor423.Ozdoby", ex); }
        }

        /// <summary>
        /// Snap points carry only a name and a local position, with no components.
        /// </summary>
        private static void AddSnap(Transform parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
        }
    }
}
