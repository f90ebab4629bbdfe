/*
 * Builds three hammer-placed decorations from the game's wooden banner: a flat wall emblem, a
 * banner with a separate symbol layer, and a glowing emblem with no cost. It also patches the
 * player's placement code so that Ctrl plus the scroll wheel resizes these pieces. Register adds
 * the texts and hooks the vanilla-prefabs event, and OnVanilla then builds every prefab once. The
 * builders all use CloneBase, MakePlate, MakeMaterial and Finish. The static scale, Placing and
 * rotation fields are written by the Harmony prefixes and postfixes in Apply, and read by the
 * paired hooks that run around the same game call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // Elementy do młotka:
    //   emblemat Uruz-Tiwaz: płaska płytka z teksturą z DLL na materiale płótna
    //        sztandaru, przykleja się do ściany / podłogi / sufitu / skały, ozdoba bez działania.
    //   sztandar Uruz-Tiwaz: drążek z piece_banner01 i płaskie płótno z symbolem.
    //   świetlisty emblemat: element sieciowy bez kosztu, zdejmowany młotkiem.
    public static class MagiaEmblem
    {
        /// <summary>
        /// Names of the embedded PNG resources. MagiaPillar.LoadTexture reads the textures and
        /// MagiaRuneStation.LoadSprite reads the icons.
        /// </summary>
        internal const string ResEmblem = "MagiaRuniczna.Emblemat.emblemat.png";
        internal const string ResBanner = "MagiaRuniczna.Emblemat.sztandar.png";
        internal const string ResBannerEmblem = "MagiaRuniczna.Emblemat.emblemat_sztandar.png";
        internal const string ResIconDecal = "MagiaRuniczna.Emblemat.ikona_emblemat.png";
        internal const string ResIconBanner = "MagiaRuniczna.Emblemat.ikona_sztandar.png";
        /// <summary>
        /// These flags are set only on the last step of each builder, after the piece or prefab was
        /// registered, so they stay false if a builder returned early or threw.
        /// </summary>
        internal static bool DecalRegistered;
        internal static bool BannerRegistered;
        /// <summary>
        /// Pixel width of the banner symbol texture, used only in the log. It stays 0 when that
        /// texture fails to load.
        /// </summary>
        internal static int BannerEmblemPx;
        /// <summary>
        /// True only between PlacePrefix and PlaceFinalizer, and only while the piece being placed
        /// carries MagiaEmblemPiece.
        /// </summary>
        internal static bool Placing;
        /// <summary>
        /// Lazy caches. A null result is not stored, so a failed lookup or load is tried again on
        /// the next call.
        /// </summary>
        private static Material s_bannerCloth;
        private static Texture2D s_emblemTex;
        // świetlisty emblemat: ta sama tekstura co emblemat, mocniejsza emisja
        internal static bool GlowRegistered;
        /// <summary>
        /// Built once and shared by the networked prefab and by every ghost from MakeGlowGhost.
        /// </summary>
        private static Material s_glowMat;
        private static Mesh s_glowMesh;

        public static void Register()
        {
            // Errors are logged as a warning and not rethrown. In that case no prefab hook is
            // installed and none of the pieces are built.
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>
                {
                    ["piece_magiaruniczna_emblemat"] = "Emblemat Uruz-Tiwaz",
                    ["piece_magiaruniczna_emblemat_desc"] = "Emblemat Uruz-Tiwaz. Przykleja się do ściany, podłogi, sufitu lub skały. Ctrl + kółko przy stawianiu zmienia wielkość. Ozdoba, bez działania w grze.",
                    ["piece_magiaruniczna_sztandar"] = "Sztandar Uruz-Tiwaz",
                    ["piece_magiaruniczna_sztandar_desc"] = "Sztandar ze skosem (czerń po bokach, ciemna zieleń u góry i u dołu) i symbolem Uruz-Tiwaz pośrodku. Ctrl + kółko przy stawianiu zmienia wielkość. Ozdoba, bez działania w grze.",
                    ["piece_magiaruniczna_znak"] = "Świetlisty Emblemat",
                    ["piece_magiaruniczna_znak_desc"] = "Świecący znak wypalony bindruną Uruz + Tiwaz. Zdejmuje się go młotkiem.",
                };
                // The shield texts are added to the same dictionary first, so both languages get
                // them.
                MagiaEmblemShields.AddText(pl);
                loc.AddTranslation("Polish", pl);
                // A copy of the dictionary, made after the shield texts were added, so English
                // shows the same strings as Polish.
                loc.AddTranslation("English", new Dictionary<string, string>(pl));
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
                // The shield recipes are adjusted once Jotunn reports that the items are
                // registered. This is a separate event from the prefab hook above.
                Jotunn.Managers.ItemManager.OnItemsRegistered += MagiaEmblemShields.FixRecipes;
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Emblemat: rejestracja " + e.Message); }
        }

        private static void OnVanilla()
        {
            // Unsubscribes first, so a second firing of the event does not build or register the
            // pieces twice.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // Each builder has its own try block, so an exception in one still lets the later ones
            // run.
            try { BuildDecal(); } catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Emblemat: " + e); }
            try { BuildBanner(); } catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Sztandar Uruz-Tiwaz: " + e); }
            try { BuildGlow(); } catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Świetlisty Emblemat: " + e); }
            // znaki tarcz idą na końcu
            try { MagiaEmblemShields.Build(); } catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("Tarcze Uruz-Tiwaz: " + e); }
        }

        // materiał płótna sztandaru piece_banner01 (Custom/Vegetation)
        private static Material BannerClothMaterial()
        {
            // The first match is cached and returned on every later call, so all materials are
            // copies of the same source.
            if (s_bannerCloth != null) return s_bannerCloth;
            GameObject src = null;
            try { src = PrefabManager.Instance.GetPrefab("piece_banner01"); }
            catch (Exception e) { MagiaLog.Site("MagiaEmblem.BannerClothMaterial", e); }
            // If the banner prefab is missing, the result is null and MakeMaterial falls back to a
            // legacy shader.
            if (src == null) return null;
            // Inactive children are searched too. The first shared material whose shader is
            // Custom/Vegetation is taken as the cloth.
            foreach (var mr in src.GetComponentsInChildren<MeshRenderer>(true))
            {
                var m = mr != null ? mr.sharedMaterial : null;
                if (m != null && m.shader != null && m.shader.name == "Custom/Vegetation")
                    { s_bannerCloth = m; break; }
            }
            return s_bannerCloth;
        }

        // tekstura bez zawijania, filtr trójliniowy, anizotropia 8 i ujemny bias mipów dla ostrzejszego symbolu
        internal static Texture2D Crisp(Texture2D t)
        {
            // The texture is changed in place and the same object is returned, so a call can wrap
            // the load directly.
            if (t == null) return null;
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8; t.mipMapBias = -0.6f;
            return t;
        }
        // shader użyty przez ostatni MakeMaterial, do logu
        internal static string ShaderUsed = "";
        internal static float GhostScale = 1f;     // skala postawionego tak samo jak duch, Ctrl + kółko przy stawianiu
        internal static float PendingScale = 1f;   // skala ducha ZANIM Player.PlacePiece zrobi Instantiate
        /// <summary>
        /// Faint grey emission given to every MakeMaterial result. GlowMaterial replaces it with a
        /// brighter colour.
        /// </summary>
        internal static readonly Color Emission = new Color(0.09f, 0.09f, 0.085f, 1f);

        /// <summary>
        /// Both the cloth copy and the fallback get the same properties. ripple goes to
        /// _RippleDistance, and every call shown passes 0.
        /// </summary>
        internal static Material MakeMaterial(Texture2D tex, string name, float ripple)
        {
            var cloth = BannerClothMaterial();
            Material m;
            if (cloth != null)
            {
                // new Material(cloth) copies the cloth shader and settings, so the original banner
                // material is not changed.
                m = new Material(cloth) { name = name }; ShaderUsed = cloth.shader.name;
            }
            else
            {
                // Fallback chain: the first legacy shader that Shader.Find resolves is used.
                var sh = Shader.Find("Legacy Shaders/Transparent/Cutout/Diffuse")
                    ?? Shader.Find("Legacy Shaders/Transparent/Cutout/VertexLit")
                    ?? Shader.Find("Legacy Shaders/VertexLit");
                m = new Material(sh) { name = name }; ShaderUsed = sh != null ? sh.name : "brak";
                MagiaRunicznaPlugin.Log?.LogWarning("Emblemat: brak materiału płótna sztandaru z gry, shader awaryjny " + ShaderUsed);
            }
            m.SetTexture("_MainTex", tex); m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero;
            // The local setter writes a float only if the shader has that property, so one list
            // works for both the vegetation shader and the legacy fallback.
            void F(string k, float v) { if (m.HasProperty(k)) m.SetFloat(k, v); }
            // A 0.5 alpha cutoff, with the push, sway and value-noise parameters set to zero.
            F("_Cutoff", 0.5f); F("_RippleDistance", ripple); F("_PushDistance", 0f);
            F("_SwayDistance", 0f); F("_ValueNoise", 0f); F("_ValueNoiseVertex", 0f);
            F("_Cull", 2f);                      // Cull Back
            F("_MossAlpha", 0f);                 // bez porostu
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Normal and moss textures inherited from the banner material are cleared, so only the
            // given texture shows.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_MossTex")) m.SetTexture("_MossTex", null);
            // emisja z tej samej tekstury
            if (m.HasProperty("_EmissiveTex")) m.SetTexture("_EmissiveTex", tex);   // kanał Custom/Vegetation
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);   // kanał Legacy
            // The emission texture is the main texture, and _EmissionColor scales it, so the
            // symbol glows with its own colours.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Emission);
            // A failure to enable the keyword is only reported to MagiaLog. The material is still
            // returned.
            try { m.EnableKeyword("_EMISSION"); } catch (Exception e) { MagiaLog.Site("MagiaEmblem.MakeMaterial", e); }
            return m;
        }

        // płyta w płaszczyźnie XY od yTop−h do yTop, siatka (nx+1)×(ny+1) wierzchołków,
        // przód w −Z, tył w +Z z lustrzanym UV
        internal static Mesh MakePlate(string name, float w, float h, float yTop, int nx, int ny, float zHalf = 0.002f)
        {
            // Example: nx=1, ny=1 gives 2×2=4 vertices and 2 triangles per side, so 8 vertices in
            // total. The banner call with 6×12 gives 7×13=91 vertices and 144 triangles per side.
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var norm = new List<Vector3>();
            var cols = new List<Color32>(); var tris = new List<int>();
            // Two separate sheets of vertices are built, 2·zHalf apart. Each sheet has its own
            // normals and winding, so with back-face culling each side is seen only from its own
            // direction.
            for (int side = 0; side < 2; side++)
            {
                int firstVert = verts.Count;
                // The side-0 sheet sits at −zHalf and faces −Z. The side-1 sheet sits at +zHalf
                // and faces +Z.
                float z = side == 0 ? -zHalf : zHalf;
                for (int j = 0; j <= ny; j++)
                    for (int i = 0; i <= nx; i++)
                    {
                        // fu and fv run from 0 to 1 across the grid. x spans −w/2..w/2, and y
                        // spans yTop−h..yTop.
                        float fu = (float)i / nx, fv = (float)j / ny;
                        verts.Add(new Vector3((fu - 0.5f) * w, yTop - h + fv * h, z));
                        // u is mirrored on the back sheet, so the image reads the right way round
                        // when seen from behind.
                        uvs.Add(new Vector2(side == 0 ? fu : 1f - fu, fv));
                        norm.Add(side == 0 ? Vector3.back : Vector3.forward);
                        // Vertex colour follows fv. The bottom row (fv=0) gets 255 and the top row
                        // (fv=1) gets 0.
                        byte lift = (byte)Mathf.RoundToInt(255f * (1f - fv));   // czerń u góry, biel u dołu
                        cols.Add(new Color32(lift, lift, lift, 255));
                    }
                for (int j = 0; j < ny; j++)
                    for (int i = 0; i < nx; i++)
                    {
                        // a is the lower-left corner of the cell, b the lower-right, c the
                        // upper-left and d the upper-right. The row stride is nx+1.
                        int a = firstVert + j * (nx + 1) + i, b = a + 1;
                        int c = a + nx + 1, d = c + 1;
                        // The back sheet uses the reverse winding of the front, so its triangles
                        // face +Z.
                        if (side == 0) { tris.Add(a); tris.Add(c); tris.Add(d); tris.Add(a); tris.Add(d); tris.Add(b); }
                        else { tris.Add(a); tris.Add(d); tris.Add(c); tris.Add(a); tris.Add(b); tris.Add(d); }
                    }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetNormals(norm); mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Tangents are computed after the normals and UVs are set, because the calculation
            // needs them.
            mesh.RecalculateTangents();
            return mesh;
        }

        // klon piece_banner01 bez LODGroup i bez dzieci, poza drążkiem, gdy keepBeam
        private static GameObject CloneBase(string prefabName, bool keepBeam)
        {
            // Jotunn clones the wooden banner, so the new prefab keeps its Piece, WearNTear and
            // networking components.
            var go = PrefabManager.Instance.CreateClonedPrefab(prefabName, "piece_banner01");
            if (go == null) return null;
            // The LOD group is removed because its renderer list would still point at children
            // that are destroyed below.
            var lod = go.GetComponent<LODGroup>();
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            // The loop runs backwards, because DestroyImmediate removes the child at once and
            // shifts the higher indices.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var ch = go.transform.GetChild(i).gameObject;
                // Only a child named exactly "woodbeam" survives, and only when keepBeam is true
                // (the banner).
                if (keepBeam && ch.name == "woodbeam") continue;
                UnityEngine.Object.DestroyImmediate(ch);
            }
            return go;
        }

        // ten sam model dla wszystkich stanów zużycia
        private static void Finish(GameObject go, GameObject model, string token, string label)
        {
            var wear = go.GetComponent<WearNTear>();
            // The same object is used for the new, worn and broken states, so damage never swaps
            // the visible model. The wet model is cleared.
            if (wear != null) { wear.m_new = model; wear.m_worn = model; wear.m_broken = model; wear.m_wet = null; wear.m_noSupportWear = false; }
            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                // The names are localization tokens. The description token is the name plus
                // "_desc", matching the keys in Register.
                piece.m_name = token; piece.m_description = token + "_desc";
                piece.m_groundPiece = false; piece.m_groundOnly = false; piece.m_canRotate = true;
            }
            MagiaPieceRules.PlaceAnywhere(piece, label);
            // BuildDecal reads this component right after the call, so Finish must run before
            // AlignToSurface is set.
            go.AddComponent<MagiaEmblemPiece>();
        }

        private static Texture2D EmblemTex()
        {
            // Shared by BuildDecal and GlowMaterial, so both pieces use one texture object.
            if (s_emblemTex != null) return s_emblemTex;
            s_emblemTex = Crisp(MagiaPillar.LoadTexture(ResEmblem, false, false));
            return s_emblemTex;
        }

        private static void BuildDecal()
        {
            var tex = EmblemTex();
            if (tex == null) { MagiaRunicznaPlugin.Log?.LogError("Emblemat: brak tekstury w DLL"); return; }
            var go = CloneBase("MagiaRuniczna_EmblematUruzTiwaz", false);
            if (go == null) return;
            // Uses the "piece" layer when the project defines it, and otherwise the cloned
            // prefab's own layer.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = go.layer;
            var face = new GameObject("Emblemat") { layer = pieceLayer };
            face.transform.SetParent(go.transform, false);
            var mf = face.AddComponent<MeshFilter>();
            // yTop 0.5 with h 1 gives y from −0.5 to 0.5, so the 1 m square is centred on the
            // pivot, like the collider below.
            mf.sharedMesh = MakePlate("EmblematPlyta", 1f, 1f, 0.5f, 1, 1);
            var fr = face.AddComponent<MeshRenderer>();
            fr.sharedMaterial = MakeMaterial(tex, "EmblematUruzTiwaz", 0f); fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The collider matches the 1×1 plate and is 1 cm thick, so the plate can be hit by
            // rays and removed.
            var facecol = face.AddComponent<BoxCollider>(); facecol.center = Vector3.zero; facecol.size = new Vector3(1f, 1f, 0.01f);
            Finish(go, face, "$piece_magiaruniczna_emblemat", "Emblemat Uruz-Tiwaz");
            // Among the pieces built here, only the decal gets AlignToSurface, so only its ghost
            // is snapped to the surface the player aims at.
            go.GetComponent<MagiaEmblemPiece>().AlignToSurface = true;
            // płyta nie podpiera innych elementów
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) { wear.m_noRoofWear = false; wear.m_supports = false; }
            // Each RequirementConfig is item, amount, amount per level, and recover. recover is
            // true, so the items come back when the piece is removed.
            var pc = new PieceConfig
            {
                Name = "$piece_magiaruniczna_emblemat",
                Description = "$piece_magiaruniczna_emblemat_desc",
                PieceTable = "Hammer", Category = "Rune World", CraftingStation = "piece_workbench",
                Icon = MagiaRuneStation.LoadSprite(ResIconDecal),
                // węgiel i żywica
                Requirements = new[] { new RequirementConfig("Coal", 1, 0, true), new RequirementConfig("Resin", 1, 0, true) }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
            DecalRegistered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Emblemat Uruz-Tiwaz: dodany do młotka (Inne), shader " + ShaderUsed + ", tekstura " + tex.width + " × " + tex.height + " z " + tex.mipmapCount + " mipmapami");
        }

        // świetlisty emblemat: ta sama płyta i tekstura co naścienny, emisja z ustawienia ZnakGlow
        internal static Material GlowMaterial()
        {
            // The material is built once, so the emission level is read from ZnakGlow only on the
            // first call.
            if (s_glowMat != null) return s_glowMat;
            var tex = EmblemTex();
            if (tex == null) return null;
            var m = MakeMaterial(tex, "SwietlistyEmblematUruzTiwaz", 0f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(1f, 0.90f, 0.72f, 1f));
            // ZnakRules.Emission gives at least three floats, used as R, G and B. If the config
            // entry is missing, 0.5 is passed.
            float[] em = ZnakRules.Emission(MagiaBindrune.ZnakGlow != null ? MagiaBindrune.ZnakGlow.Value : 0.5f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(em[0], em[1], em[2], 1f));
            // The cache is filled in the return statement, so a later call returns this same
            // material.
            return s_glowMat = m;
        }

        private static Mesh GlowMesh()
        {
            // Lazily built 1×1 plate centred on the pivot. The prefab and every ghost share it.
            return s_glowMesh != null ? s_glowMesh : s_glowMesh = MakePlate("SwietlistyEmblematPlyta", 1f, 1f, 0.5f, 1, 1);
        }

        private static void BuildGlow()
        {
            var mat = GlowMaterial();
            if (mat == null) { MagiaRunicznaPlugin.Log?.LogError("Świetlisty Emblemat: brak tekstury w DLL"); return; }
            var go = CloneBase("MagiaRuniczna_SwietlistyEmblematUruzTiwaz", false);
            if (go == null) return;
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = go.layer;
            var model = new GameObject("Znak") { layer = pieceLayer };
            model.transform.SetParent(go.transform, false);
            var mf = model.AddComponent<MeshFilter>();
            mf.sharedMesh = GlowMesh();
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var col = model.AddComponent<BoxCollider>(); col.center = Vector3.zero; col.size = new Vector3(1f, 1f, 0.01f);
            Finish(go, model, "$piece_magiaruniczna_znak", "Świetlisty Emblemat");
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) { wear.m_noRoofWear = false; wear.m_supports = false; }
            // bez kosztu i bez ikony, stawiany poza młotkiem, zdejmowany młotkiem
            var piece = go.GetComponent<Piece>();
            // With no resources and no station, the piece costs nothing. m_canBeRemoved keeps it
            // removable with the hammer even though it has no icon.
            if (piece != null) { piece.m_resources = new Piece.Requirement[0]; piece.m_craftingStation = null;
                                 piece.m_canBeRemoved = true; piece.m_icon = null; }
            // Added only as a network prefab, not through PieceManager, so it never appears in the
            // hammer's piece table.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(go);
            GlowRegistered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Świetlisty Emblemat: element sieciowy MagiaRuniczna_SwietlistyEmblematUruzTiwaz gotowy, tekstura " + mat.mainTexture.width + " px, shader " + ShaderUsed);
        }

        // podgląd świetlistego emblematu: sama płyta, bez kolidera, bez wear i bez PieceTable
        internal static GameObject MakeGlowGhost()
        {
            // Each call creates a new object and hands it to the caller. Only the material and
            // mesh are shared.
            var mat = GlowMaterial();
            if (mat == null) return null;
            var root = new GameObject("MR_SwietlistyEmblematPodglad");
            // DontDestroyOnLoad keeps the preview alive across scene loads. It starts inactive
            // until the caller shows it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var mf = root.AddComponent<MeshFilter>();
            mf.sharedMesh = GlowMesh();
            var mr = root.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            root.SetActive(false);
            return root;
        }

        private static void BuildBanner()
        {
            // The banner field texture is not cached, unlike EmblemTex. It is loaded once per
            // BuildBanner call.
            var tex = Crisp(MagiaPillar.LoadTexture(ResBanner, false, false));
            if (tex == null) { MagiaRunicznaPlugin.Log?.LogError("Sztandar Uruz-Tiwaz: brak tekstury w DLL"); return; }
            var go = CloneBase("MagiaRuniczna_SztandarUruzTiwaz", true);
            if (go == null) return;
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = go.layer;
            var cloth = new GameObject("Plotno") { layer = pieceLayer };
            cloth.transform.SetParent(go.transform, false);
            // płótno obrócone o 90° wokół Y, płaska płyta 1,2 × 2,4 m
            cloth.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var mf = cloth.AddComponent<MeshFilter>();
            // yTop −0.08 with h 2.4 gives y from −2.48 to −0.08, so the cloth hangs below the
            // pivot. With 6×12 cells it is cut into 20 cm squares.
            mf.sharedMesh = MakePlate("SztandarPlotno", 1.2f, 2.4f, -0.08f, 6, 12);
            var mr = cloth.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MakeMaterial(tex, "SztandarUruzTiwaz", 0f);
            // symbol Uruz-Tiwaz na osobnej warstwie nad płótnem
            var emblem = Crisp(MagiaPillar.LoadTexture(ResBannerEmblem, false, false));
            // The symbol layer is optional. Without its texture the banner is still registered and
            // BannerEmblemPx stays 0.
            if (emblem != null)
            {
                // The square is centred on this height: yTop+0.48 is its top edge, so it spans
                // −1.688..−0.728. That centre is 0.072 m above the cloth's centre of −1.28.
                const float yTop = -1.2080001f;
                var layer = new GameObject("PlotnoEmblemat") { layer = pieceLayer };
                // Parented to the cloth, so it takes the cloth's 90° turn and is part of the model
                // that Finish hands to WearNTear.
                layer.transform.SetParent(cloth.transform, false);
                var mfe = layer.AddComponent<MeshFilter>();
                // A zHalf of 0.006 puts its faces 4 mm outside the cloth's ±0.002 sheets on each
                // side, so the symbol draws in front of the cloth from both sides.
                mfe.sharedMesh = MakePlate("SztandarEmblemat", 0.96f, 0.96f, yTop + 0.48f, 1, 1, 0.006f);
                var mre = layer.AddComponent<MeshRenderer>();
                mre.sharedMaterial = MakeMaterial(emblem, "SztandarEmblematUruzTiwaz", 0f);
                mre.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;   // bez cienia
                BannerEmblemPx = emblem.width;
            }
            // The lookup only reports in the log whether CloneBase kept the beam.
            var beam = go.transform.Find("woodbeam");
            Finish(go, cloth, "$piece_magiaruniczna_sztandar", "Sztandar Uruz-Tiwaz");
            var pc = new PieceConfig
            {
                Name = "$piece_magiaruniczna_sztandar",
                Description = "$piece_magiaruniczna_sztandar_desc",
                PieceTable = "Hammer", Category = "Rune World", CraftingStation = "piece_workbench",
                Icon = MagiaRuneStation.LoadSprite(ResIconBanner),
                // drewno, skrawki skóry i węgiel
                Requirements = new[] { new RequirementConfig("Wood", 2, 0, true), new RequirementConfig("LeatherScraps", 2, 0, true), new RequirementConfig("Coal", 1, 0, true) }
            };
            PieceManager.Instance.AddPiece(new CustomPiece(go, pc));
            BannerRegistered = true;
            MagiaRunicznaPlugin.Log?.LogInfo("Sztandar Uruz-Tiwaz: dodany do młotka (Inne), drążek z piece_banner01 " + (beam != null) + ", płótno płaskie 1,2 × 2,4 m (pole " + tex.width + " × " + tex.height + "), emblemat " + BannerEmblemPx + " px (trilinear, aniso 8, mip bias −0,6), shader " + ShaderUsed);
        }

        // łatki stawiania: skala ducha na Ctrl + kółko, dopasowanie ducha do powierzchni
        // i zapamiętanie skali przy postawieniu
        private static HarmonyLib.AccessTools.FieldRef<Player, GameObject> s_ghost;
        /// <summary>
        /// Field accessors and the PieceRayTest method on Player, resolved by name in Apply. s_rot
        /// and s_rayTest may stay null, and then the roll or the surface alignment is skipped.
        /// </summary>
        private static HarmonyLib.AccessTools.FieldRef<Player, int> s_rot;
        private static System.Reflection.MethodInfo s_rayTest;
        /// <summary>
        /// s_rotWas holds the ghost's m_canRotate from the prefix. s_rotTouched tells the postfix
        /// that it has to restore it.
        /// </summary>
        private static bool s_rotWas, s_rotTouched;

        /// <summary>
        /// Each patch is applied only if its target method was found, so a missing method disables
        /// one feature and not the others.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                s_rot = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
                s_rayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
                var mGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new Type[] { typeof(bool) });
                if (mGhost != null) h.Patch(mGhost, postfix: new HarmonyMethod(typeof(MagiaEmblem), nameof(GhostPostfix)));
                var mUpd = AccessTools.Method(typeof(Player), "UpdatePlacement", new Type[] { typeof(bool), typeof(float) });
                if (mUpd != null) h.Patch(mUpd,
                    prefix: new HarmonyMethod(typeof(MagiaEmblem), nameof(UpdatePlacementPrefix)),
                    postfix: new HarmonyMethod(typeof(MagiaEmblem), nameof(UpdatePlacementPostfix)));
                // The exact five-argument overload is tried first, then any method named
                // PlacePiece.
                var mPlace = AccessTools.Method(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })
                             ?? AccessTools.Method(typeof(Player), "PlacePiece");
                if (mPlace != null) h.Patch(mPlace,
                    prefix: new HarmonyMethod(typeof(MagiaEmblem), nameof(PlacePrefix)),
                    finalizer: new HarmonyMethod(typeof(MagiaEmblem), nameof(PlaceFinalizer)));
                // Logs which hooks are missing: ghost, wheel, placement and ray test, in that
                // order.
                if (mGhost == null || mUpd == null || mPlace == null || s_rayTest == null)
                    MagiaRunicznaPlugin.Log?.LogWarning("Emblemat: łatki stawiania niepełne (duch " + (mGhost != null) + ", kółko " + (mUpd != null) + ", postawienie " + (mPlace != null) + ", promień " + (s_rayTest != null) + ")");
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Emblemat: łatki stawiania " + e.Message); }
        }

        /// <summary>
        /// Returns the MagiaEmblemPiece on the current ghost. ghost is set even when the ghost has
        /// no such component.
        /// </summary>
        private static MagiaEmblemPiece GhostPiece(Player p, out GameObject ghost)
        {
            ghost = null;
            if (p == null || s_ghost == null) return null;
            ghost = s_ghost(p);
            return ghost != null ? ghost.GetComponent<MagiaEmblemPiece>() : null;
        }

        private static bool CtrlHeld() { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); }

        // Ctrl + kółko przy stawianiu zmienia skalę ducha; na czas UpdatePlacement obrót jest wyłączony
        private static void UpdatePlacementPrefix(Player __instance)
        {
            // Cleared every frame before any early return, so the postfix never restores a value
            // left over from an earlier frame.
            s_rotTouched = false;
            try
            {
                GameObject ghost; var mp = GhostPiece(__instance, out ghost);
                // Only emblem-type ghosts react, and only while either Ctrl key is held.
                if (mp == null || !CtrlHeld()) return;
                float wheel = ZInput.GetMouseScrollWheel();
                // MagiaEmblemRules.Step computes the new scale from the wheel delta. A frame with
                // no scroll leaves the scale unchanged.
                if (wheel != 0f) GhostScale = MagiaEmblemRules.Step(GhostScale, wheel);
                // Ctrl + kółko zmienia wielkość, nie kierunek
                var piece = ghost.GetComponent<Piece>();
                // Rotation is turned off for this UpdatePlacement call, so the same wheel input
                // resizes without also turning the ghost. The postfix restores it.
                if (piece != null) { s_rotWas = piece.m_canRotate; piece.m_canRotate = false; s_rotTouched = true; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEmblem.UpdatePlacementPrefix", e); }
        }

        private static void UpdatePlacementPostfix(Player __instance)
        {
            // Runs only if the prefix actually turned rotation off during this call.
            if (!s_rotTouched) return;
            s_rotTouched = false;
            try
            {
                GameObject ghost; GhostPiece(__instance, out ghost);
                var piece = ghost != null ? ghost.GetComponent<Piece>() : null;
                // The ghost is fetched again, and the saved flag is written back only if a Piece
                // is still there.
                if (piece != null) piece.m_canRotate = s_rotWas;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEmblem.UpdatePlacementPostfix", e); }
        }

        // UpdatePlacementGhost przygotowuje ducha na nowo, więc skalę i obrót ustawia się tutaj
        private static void GhostPostfix(Player __instance)
        {
            try
            {
                GameObject ghost; var mp = GhostPiece(__instance, out ghost);
                // Hidden ghosts are skipped, so nothing is rescaled or moved while the ghost is
                // not shown.
                if (mp == null || !ghost.activeSelf) return;
                // The clamped scale is applied on every ghost update, so the value kept in
                // GhostScale is never shown unclamped.
                ghost.transform.localScale = Vector3.one * MagiaEmblemRules.Clamp(GhostScale);
                if (mp.AlignToSurface && s_rayTest != null) AlignToHit(__instance, ghost);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEmblem.GhostPostfix", e); }
        }

        // duch leży na powierzchni, na którą wskazuje gracz
        private static void AlignToHit(Player p, GameObject ghost)
        {
            // Slots for the out parameters of PieceRayTest. After the call, slot 0 holds the hit
            // point and slot 1 the normal.
            var args = new object[] { null, null, null, null, null, false };
            // If the ray hits nothing, the ghost keeps the pose the game gave it.
            if (!(bool)s_rayTest.Invoke(p, args)) return;
            var point  = (Vector3)args[0];
            var normal = (Vector3)args[1];
            // A near-zero normal cannot be normalized, so the pose is left as is.
            if (normal.sqrMagnitude < 1e-6f) return;
            normal.Normalize();
            // On walls (|normal.y| < 0.9) the symbol's top points to world up. On floors and
            // ceilings it points along the player's facing, projected onto the surface.
            Vector3 up = Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.ProjectOnPlane(p.transform.forward, normal);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.forward;
            // obrót wokół normalnej, 22,5° na krok
            float roll = s_rot != null ? s_rot(p) * 22.5f : 0f;
            // The plate's +Z is turned into the surface, so its −Z front face, with normal
            // Vector3.back, faces out along the hit normal.
            var rot = Quaternion.LookRotation(-normal, up) * Quaternion.Euler(0f, 0f, roll);
            ghost.transform.rotation = rot;
            // The plate is lifted 6 mm along the normal so it does not sink into the surface.
            ghost.transform.position = point + normal * 0.006f;   // tuż nad powierzchnią
        }

        // przed postawieniem zapamiętuje, czy stawiany jest emblemat, i skalę ducha
        private static void PlacePrefix(Piece piece)
        {
            // Recorded before the game instantiates the piece, so code that runs during placement
            // can read it.
            Placing = piece != null && piece.GetComponent<MagiaEmblemPiece>() != null;
            // The clamped ghost scale is saved too, so the placed piece can use the same size as
            // the ghost.
            PendingScale = MagiaEmblemRules.Clamp(GhostScale);
        }

        /// <summary>
        /// Runs whether or not PlacePiece threw, so Placing is always cleared. Returning the
        /// exception unchanged lets Harmony rethrow it.
        /// </summary>
        private static Exception PlaceFinalizer(Exception __exception) { Placing = false; return __exception; }
    }
}
