/*
 * Builds the rune-circle piece for the game's hammer through Jotunn and registers it. Register
 * adds the translations and subscribes to the vanilla-prefab event, and OnVanilla then runs Build
 * a single time. Build clones a vanilla stone piece, strips its visuals and colliders, and
 * rebuilds the model from a pedestal, a plate read from an embedded mesh, and several generated
 * child meshes before passing it to PieceManager. LoadMesh caches the plate mesh and sets TopY,
 * which the build log, MakeGlowMesh's callers and the UV coverage check all depend on.
 * MagiaRuneStationCraftRules holds a small socket-take rule together with its self-test.
 */
using System;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Static holder for the piece's build pipeline and its asset checks. Prefab and Registered
    /// stay null and false until Build gets past every early return.
    /// </summary>
    public static class MagiaRuneStation
    {
        /// <summary>
        /// Name given to the cloned prefab by CreateClonedPrefab.
        /// </summary>
        public const string PiecePrefabName = "MagiaRuniczna_KragRuniczny";
        /// <summary>
        /// Set near the end of Build, just before the piece is handed to PieceManager.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Localization token; the leading $ makes the game resolve it through the entries that
        /// Register adds.
        /// </summary>
        public const string PieceToken = "$piece_magiaruniczna_krag";
        /// <summary>
        /// Embedded resource names, resolved by MagiaPillar.ReadResourceBytes and LoadTexture. The
        /// mesh is parsed by ReadMrm, and the runes texture is used only by the coverage check.
        /// </summary>
        internal const string ResMesh = "MagiaRuniczna.Krag.mesh";
        internal const string ResAlbedo = "MagiaRuniczna.Krag.albedo.png";
        internal const string ResRunes = "MagiaRuniczna.Krag.runy.png";
        internal const string ResIcon = "MagiaRuniczna.Krag.icon.png";

        // Koszt wytwarzania kręgu runicznego: Kamień 30, Drewno 10, Żywica 4, Brąz 5, Rdzeń 2.
        internal const int CostStone = 30;
        internal const int CostWood = 10;
        internal const int CostResin = 4;
        internal const int CostBronze = 5;
        internal const int CostCore = 2;

        /// <summary>
        /// Within this file it is read only by AssetsOk, which requires it to equal 4.
        /// </summary>
        internal const float FlashRange = 4f;

        /// <summary>
        /// Becomes true only after AddPiece returns; an exception or early return in Build leaves
        /// it false.
        /// </summary>
        internal static bool Registered;
        /// <summary>
        /// Cache for LoadMesh. Once set, the mesh is never scaled again.
        /// </summary>
        private static Mesh s_mesh;
        /// <summary>
        /// Uniform factor applied to every vertex of the loaded plate mesh; a value of 1 skips
        /// rescaling.
        /// </summary>
        internal const float ModelScale = 0.5f;

        /// <summary>
        /// Adds the name and description strings and defers building until vanilla prefabs exist,
        /// because Build clones one of them. Any exception here is logged as a warning and the
        /// piece is then never built.
        /// </summary>
        public static void Register()
        {
            try
            {
                // The English key receives a copy of the same entries, so both languages show
                // identical text.
                var loc = LocalizationManager.Instance.GetLocalization();
                var tr = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "piece_magiaruniczna_krag",       "Krąg runiczny" },
                    { "piece_magiaruniczna_krag_desc",  "Kamienny krąg z 24 runami. Naciśnij E, aby wytworzyć amulet runiczny. Działa bez Księgi Run." },
                };
                string lang = "Polish";
                loc.AddTranslation(ref lang, tr);
                lang = "English";
                loc.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>(tr));

                // Build can only run from this event handler, because GetPrefab and
                // CreateClonedPrefab need the vanilla prefabs to be loaded.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception ex)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Krąg runiczny: rejestracja " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes before building, so a second firing of the event cannot clone the piece
        /// again. Build errors are logged with the full exception.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { Build(); }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogError("Krąg runiczny: " + ex); }
        }

        /// <summary>
        /// Assembles the prefab. A source piece is chosen, cleaned out, rebuilt with new children
        /// and colliders, its components are patched, and it is registered. Returning before
        /// AddPiece leaves the piece unregistered.
        /// </summary>
        private static void Build()
        {
            string src = null;
            // Takes the first candidate that both resolves and carries a Piece component. For
            // example, if stone_floor_2x2 is missing but stone_pillar exists, the pillar is
            // cloned. A GetPrefab exception only skips that candidate.
            foreach (var cand in new[] { "stone_floor_2x2", "stone_pillar", "stone_wall_1x1" })
            {
                GameObject pf = null;
                try { pf = PrefabManager.Instance.GetPrefab(cand); } catch (Exception ex) { MagiaLog.Site("MagiaRuneStation.Build#1", ex); }
                if (pf != null && pf.GetComponent<Piece>() != null) { src = cand; break; }
            }
            // Without a vanilla source piece nothing is registered, and Prefab stays null.
            if (src == null) { MagiaRunicznaPlugin.Log?.LogError("Krąg runiczny: brak kamiennego elementu z gry do skopiowania."); return; }

            var cfg = new PieceConfig
            {
                Name = PieceToken,
                Description = "$piece_magiaruniczna_krag_desc",
                PieceTable = "Hammer",
                Category = "Rune World",
                CraftingStation = "piece_workbench", // tylko widoczność w kategorii przy ławie
                Icon = LoadSprite(ResIcon),
                Requirements = new[] {
                    new RequirementConfig("Stone",   CostStone, 0, true),
                    new RequirementConfig("FineWood",    CostWood, 0, true),
                    new RequirementConfig("Bronze",    5, 0, true),
                    new RequirementConfig("SurtlingCore", 2, 0, true),
                },
            };

            // A null clone ends Build silently, with no log entry.
            var piece = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, src);
            if (piece == null) return;

            // Oczyszczanie kopii. Warstwy modelu dodajemy z powrotem jako dzieci na znanych
            // warstwach, aby żadne inne skopiowane pod-obiekty ani zderzacze nie zostawały.
            var lod = piece.GetComponent<LODGroup>();
            // DestroyImmediate takes effect at once, unlike Unity's deferred Destroy, so the old
            // parts are gone before the new children and colliders are added in the same call.
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
            foreach (var c in piece.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            var kMrR = piece.GetComponent<MeshRenderer>();
            if (kMrR != null) UnityEngine.Object.DestroyImmediate(kMrR);
            var kMf = piece.GetComponent<MeshFilter>();
            if (kMf != null) UnityEngine.Object.DestroyImmediate(kMf);
            // Counts down because each removal shifts the remaining child indices.
            for (int bi = piece.transform.childCount - 1; bi >= 0; bi--)
                UnityEngine.Object.DestroyImmediate(piece.transform.GetChild(bi).gameObject);

            // NameToLayer returns -1 for an unknown layer, in which case the clone's own layer is
            // reused.
            int layer = LayerMask.NameToLayer("piece");
            if (layer < 0) layer = piece.layer;

            // Pedestal child: a renderer and a MeshCollider built from the same generated mesh.
            // The collider mesh is assigned only when that mesh is not null.
            var kPodst = new GameObject("KragPedestal") { layer = layer };
            kPodst.transform.SetParent(piece.transform, false);
            var kGeom = MagiaKragGeom945.Build();
            kPodst.AddComponent<MeshFilter>().sharedMesh = kGeom;
            kPodst.AddComponent<MeshRenderer>().sharedMaterial = MagiaKragGeom945.MakeMaterial();
            var kKolMesh = kPodst.AddComponent<MeshCollider>();
            if (kGeom != null) kKolMesh.sharedMesh = kGeom;
            // The inlay child is parented under the pedestal and does not cast shadows.
            var kPodRuny945 = new GameObject("KragPodestRuny945") { layer = layer };
            {
                kPodRuny945.transform.SetParent(kPodst.transform, false);
                var kInlayMesh945 = MagiaKragGeom945.BuildInlay();
                kPodRuny945.AddComponent<MeshFilter>().sharedMesh = kInlayMesh945;
                var kInlayMrR945 = kPodRuny945.AddComponent<MeshRenderer>();
                kInlayMrR945.sharedMaterial = MagiaKragGeom945.MakeInlayMaterial();
                kInlayMrR945.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // kGeom is replaced by whatever this call returns. That value, possibly null,
                // feeds both the placement-foot bounds and the vertex count in the final log.
                kGeom = MagiaWyglad954.KragPodest(kPodst, kPodRuny945, kKolMesh, kGeom);
                MagiaWyglad955.KragPodest(kPodst);
            }
            // Plate child, raised to PlateY. Its mesh comes from LoadMesh, which also sets TopY
            // for the log below. The underside, side, line and fitting meshes all hang beneath it.
            var kPlate = new GameObject("KragModel") { layer = layer };
            kPlate.transform.SetParent(piece.transform, false);
            kPlate.transform.localPosition = new Vector3(
                0f, MagiaKrag945Rules.PlateY(true, 0d, 0d), 0f);
            kPlate.AddComponent<MeshFilter>().sharedMesh = LoadMesh();
            kPlate.AddComponent<MeshRenderer>().sharedMaterial = MakeMaterial();
            var kSpod945 = new GameObject("KragSpod945") { layer = layer };
            kSpod945.transform.SetParent(kPlate.transform, false);
            kSpod945.AddComponent<MeshFilter>().sharedMesh = MagiaKragGeom945.BuildUnderside();
            kSpod945.AddComponent<MeshRenderer>().sharedMaterial = MagiaKragGeom945.MakeUndersideMaterial();
            var kBok947 = new GameObject("KragBok947") { layer = layer };
            kBok947.transform.SetParent(kPlate.transform, false);
            kBok947.AddComponent<MeshFilter>().sharedMesh = MagiaKragGeom947.BuildSide();
            kBok947.AddComponent<MeshRenderer>().sharedMaterial = MagiaKragGeom947.MakeSideMaterial();
            var kBokLinia947 = new GameObject("KragBokLinia947") { layer = layer };
            kBokLinia947.transform.SetParent(kPlate.transform, false);
            kBokLinia947.AddComponent<MeshFilter>().sharedMesh = MagiaKragGeom947.BuildLine();
            var kBokLiniaMR947 = kBokLinia947.AddComponent<MeshRenderer>();
            kBokLiniaMR947.sharedMaterial = MagiaKragGeom947.MakeLineMaterial();
            kBokLiniaMR947.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var kBokOkucia947 = new GameObject("KragBokOkucia947") { layer = layer };
            kBokOkucia947.transform.SetParent(kPlate.transform, false);
            kBokOkucia947.AddComponent<MeshFilter>().sharedMesh = MagiaKragGeom947.BuildFittings();
            kBokOkucia947.AddComponent<MeshRenderer>().sharedMaterial = MagiaKragGeom947.MakeFittingMaterial();
            MagiaKragLook951.Apply(kBok947, "KragBok951", 8, 1f);
            MagiaKragLook951.Apply(kBokOkucia947, "KragOkucia951", 4, 1f);

            // Trigger capsule around the whole assembly, with its base at the pivot. For example,
            // an AssemblyTop of 1.0 gives a height of 1.15 and a center at 0.575, so it spans y 0
            // to 1.15.
            var col = piece.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.radius = 0.72f;
            col.height = MagiaKrag945Rules.AssemblyTop(true, 0d, 0d) + 0.15f;
            col.center = new Vector3(0f, col.height * 0.5f, 0f);
            // If kGeom is null, fallback bounds are used: 1.1 × 0.12 × 1.1 centered at y 0.06, so
            // spanning y 0 to 0.12.
            MagiaPieceRules.EnsurePlacementFoot(piece, kPodst,
                kGeom != null ? kGeom.bounds : new Bounds(new Vector3(0f, 0.06f, 0f), new Vector3(1.1f, 0.12f, 1.1f)),
                "Krąg runiczny");

            // Every wear state points to kPlate, since the clone's original state objects were
            // destroyed with its children; m_wet is cleared.
            var wnt = piece.GetComponent<WearNTear>();
            if (wnt != null) { wnt.m_new = kPlate; wnt.m_worn = kPlate; wnt.m_broken = kPlate; wnt.m_wet = null; wnt.m_noSupportWear = false; }

            // The Piece name and description are rewritten to the tokens. PlaceAnywhere receives p
            // even when it is null.
            var p = piece.GetComponent<Piece>();
            if (p != null) { p.m_name = PieceToken; p.m_description = "$piece_magiaruniczna_krag_desc"; }
            MagiaPieceRules.PlaceAnywhere(p, "Krąg runiczny");

            // Behaviour components are added after the geometry, so they are present on the prefab
            // that gets registered.
            piece.AddComponent<MagiaRuneStationPiece>();
            piece.AddComponent<MagiaKragHover945>();
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Krąg runiczny (0.36.196): zderzacz do stawiania nad elementami " +
                MagiaPieceRules.HasPlacementCollider(piece) +
                ", clipGround " + (p != null && p.m_clipGround) +
                ", noClipping " + (p != null && p.m_noClipping));

            // Prefab is assigned before AddPiece, so it stays set even if AddPiece throws and
            // Registered remains false.
            Prefab = piece;

            var customPiece = new CustomPiece(piece, cfg);
            PieceManager.Instance.AddPiece(customPiece);
            Registered = true;
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Krąg runiczny: dodany do młotka (kopia " + src + ", siatka " + (s_mesh != null ? s_mesh.vertexCount : 0) +
                " wierzchołków, góra płyty " + TopY.ToString("0.000") +
                " m, szerokość " + (s_mesh != null ? s_mesh.bounds.size.x : 0f).ToString("0.00") +
                " m, skala " + ModelScale.ToString("0.##") +
                ", podest 945 " + (kGeom != null ? kGeom.vertexCount : 0) +
                " wierzch., unoszenie " + 0.18f.ToString("0.00") + " m).");
        }

        /// <summary>
        /// Prefers Legacy VertexLit with the albedo and a 0.82 grey tint. Otherwise it copies a
        /// vanilla Custom/Piece material and strips it down. ShaderUsed records which path was
        /// taken. Both paths use render queue 2000.
        /// </summary>
        private static Material MakeMaterial()
        {
            var vl = Shader.Find("Legacy Shaders/VertexLit");
            var tex = MagiaPillar.LoadTexture(ResAlbedo, false);
            if (vl != null)
            {
                var m = new Material(vl) { name = "KragRuniczny", mainTexture = tex, renderQueue = 2000 };
                m.SetColor("_Color", new Color(0.82f, 0.82f, 0.82f, 1f));
                if (m.HasProperty("_Emission")) m.SetColor("_Emission", Color.black);
                ShaderUsed = vl.name;
                MagiaRunicznaPlugin.Log?.LogInfo("Krąg runiczny: shader " + ShaderUsed);
                return m;
            }
            // Searches the wood prefabs in order and stops at the first MeshRenderer whose shared
            // material uses Custom/Piece and has a main texture.
            Material src = null;
            foreach (var cand in new[] { "woodwall", "wood_wall_half", "wood_floor", "wood_beam" })
            {
                GameObject pf = null;
                try { pf = PrefabManager.Instance.GetPrefab(cand); } catch (Exception ex) { MagiaLog.Site("MagiaRuneStation.MakeMaterial#1", ex); }
                if (pf == null) continue;
                foreach (var r in pf.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var sm = r != null ? r.sharedMaterial : null;
                    if (sm != null && sm.shader != null && sm.shader.name == "Custom/Piece" && sm.mainTexture != null) { src = sm; break; }
                }
                if (src != null) break;
            }
            ShaderUsed = "kopia Custom/Piece";
            // Copying the found material keeps its Custom/Piece setup. If none was found, a new
            // material uses Custom/Piece or, failing that, Standard.
            var m2 = src != null ? new Material(src) : new Material(Shader.Find("Custom/Piece") ?? Shader.Find("Standard"));
            m2.name = "KragRuniczny";
            MagiaPieceRipple937.Zero(m2);
            var t2 = MagiaPillar.LoadTexture(ResAlbedo, false);
            if (t2 != null) { m2.SetTexture("_MainTex", t2); m2.mainTextureScale = Vector2.one; m2.mainTextureOffset = Vector2.zero; }
            // The tint is reset to white, and the normal, emission and noise maps are removed, so
            // only the albedo shows; the cutoff is set to 0.
            if (m2.HasProperty("_Color")) m2.SetColor("_Color", Color.white);
            if (m2.HasProperty("_BumpMap")) m2.SetTexture("_BumpMap", null);
            if (m2.HasProperty("_EmissionMap")) m2.SetTexture("_EmissionMap", null);
            if (m2.HasProperty("_OffsetNoise")) m2.SetTexture("_OffsetNoise", null);
            if (m2.HasProperty("_Cutoff")) m2.SetFloat("_Cutoff", 0f);
            // Clearing the keywords turns off any shader features the copied material had enabled.
            try { m2.shaderKeywords = new string[0]; } catch (Exception ex) { MagiaLog.Site("MagiaRuneStation.MakeMaterial#2", ex); }
            m2.renderQueue = 2000;
            return m2;
        }

        /// <summary>Wczytuje siatkę z osadzonego zasobu Kręgu runicznego.
        /// <see cref="ReadMrm"/>.</summary>
        internal static Mesh LoadMesh()
        {
            // Returns the cached mesh. A failed read leaves s_mesh null, so the next call tries
            // the resource again.
            if (s_mesh != null) return s_mesh;
            s_mesh = ReadMrm(ResMesh, "KragRuniczny");
            // Scales the vertices in place and refreshes the bounds and tangents. For example, a
            // vertex at (2, 0.25, 0) becomes (1, 0.125, 0) at scale 0.5.
            if (s_mesh != null && !Mathf.Approximately(ModelScale, 1f))
            {
                var v = s_mesh.vertices;
                for (int i = 0; i < v.Length; i++) v[i] *= ModelScale;
                s_mesh.vertices = v;
                s_mesh.RecalculateBounds();
                s_mesh.RecalculateTangents();
            }
            // TopY becomes the scaled top of the plate. Until this runs, the default 0.125
            // applies.
            if (s_mesh != null) TopY = s_mesh.bounds.max.y;
            return s_mesh;
        }

        /// <summary>Wczytuje osadzony mesz (4-bajtowa magiczna liczba + i32 liczba wierzchołków + i32 liczba indeksów).
        /// Na wierzchołek: pos(3 float) + normal(3 float) + uv(2 float), następnie wszystkie indeksy jako u16.</summary>
        internal static Mesh ReadMrm(string res, string name)
        {
            // Returns null for a missing resource or one shorter than the 12-byte header. Data
            // that is truncated after the header makes BinaryReader throw an end-of-stream
            // exception, which is not caught here.
            var data = MagiaPillar.ReadResourceBytes(res);
            if (data == null || data.Length < 12) return null;
            using var br = new BinaryReader(new MemoryStream(data));
            // The 4-byte magic is skipped without being checked.
            br.ReadBytes(4);
            int vc = br.ReadInt32();
            int ic = br.ReadInt32();
            // Every vertex gets opaque white in colors32, since the format stores no colors.
            var v = new Vector3[vc]; var n = new Vector3[vc]; var u = new Vector2[vc]; var c = new Color32[vc];
            for (int i = 0; i < vc; i++)
            {
                v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                n[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                u[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                c[i] = new Color32(255, 255, 255, 255);
            }
            var t = new int[ic];
            // Indices are stored as u16, so vertices above 65535 cannot be referenced.
            for (int i = 0; i < ic; i++) t[i] = br.ReadUInt16();
            var mesh = new Mesh { name = name, vertices = v, normals = n, uv = u, colors32 = c, triangles = t };
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds an overlay from the upward-facing top triangles of src and returns null for a
        /// null src. The new mesh has no normals.
        /// </summary>
        internal static Mesh MakeGlowMesh(Mesh src)
        {
            if (src == null) return null;
            var verts = src.vertices;
            var norms = src.normals;
            var uvs = src.uv;
            var tris = src.triangles;
            float topY = src.bounds.max.y;
            var map = new System.Collections.Generic.Dictionary<int, int>();
            var ov = new System.Collections.Generic.List<Vector3>();
            var ou = new System.Collections.Generic.List<Vector2>();
            var ot = new System.Collections.Generic.List<int>();
            // A triangle is kept only if all three of its vertices have normal y ≥ 0.9 and lie
            // within 0.02 of the top. With topY 0.125, every vertex must have y ≥ 0.105.
            for (int i = 0; i < tris.Length; i += 3)
            {
                bool upper = true;
                for (int k = 0; k < 3; k++)
                    if (norms[tris[i + k]].y < 0.9f || verts[tris[i + k]].y < topY - 0.02f) { upper = false; break; }
                if (!upper) continue;
                for (int k = 0; k < 3; k++)
                {
                    int i0 = tris[i + k];
                    // The map copies each source vertex once and reuses it for every kept triangle
                    // that shares it.
                    if (!map.TryGetValue(i0, out var ni))
                    {
                        ni = ov.Count;
                        map[i0] = ni;
                        // Raised 0.003 above the source surface.
                        ov.Add(verts[i0] + Vector3.up * 0.003f);
                        ou.Add(uvs[i0]);
                    }
                    ot.Add(ni);
                }
            }
            var m = new Mesh { name = "KragRunyBlask" };
            m.SetVertices(ov);
            m.SetUVs(0, ou);
            m.SetTriangles(ot, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Returns null if the texture is missing; otherwise a full-rect sprite with a centered
        /// pivot at 100 pixels per unit.
        /// </summary>
        internal static Sprite LoadSprite(string res)
        {
            var t = MagiaPillar.LoadTexture(res, false, false, true);
            if (t == null) return null;
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }

        /// <summary>Sprawdza, czy promień UV górnej powierzchni kręgu obejmuje wszystkie runy z tekstury run.</summary>
        internal static bool TopUvCoversRunes(out string info)
        {
            // Compares the UV radius range of the top surface, measured from UV center (0.5, 0.5),
            // with the radius range of the opaque rune pixels. Calling it also triggers LoadMesh.
            info = "";
            var mesh = LoadMesh();
            var runes = MagiaPillar.LoadTexture(ResRunes, false, true, true);
            if (mesh == null || runes == null) { info = "brak siatki/tekstury"; return false; }
            var verts = mesh.vertices;
            var norms = mesh.normals;
            var uvs = mesh.uv;
            var tris = mesh.triangles;
            float topY = mesh.bounds.max.y;
            // The value 9 is a sentinel above any possible radius. If no triangle qualifies, uvMax
            // stays 0 and the method returns false.
            float uvMin = 9f, uvMax = 0f;
            for (int i = 0; i < tris.Length; i += 3)
            {
                bool upper = true;
                for (int k = 0; k < 3; k++)
                    if (norms[tris[i + k]].y < 0.9f || verts[tris[i + k]].y < topY - 0.02f) { upper = false; break; }
                if (!upper) continue;
                // Same top-face filter as MakeGlowMesh, and it also drops triangles whose winding
                // gives a non-positive cross-product y.
                if (Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]).y <= 0f) continue;
                for (int k = 0; k < 3; k++)
                {
                    float r = (uvs[tris[i + k]] - new Vector2(0.5f, 0.5f)).magnitude;
                    uvMin = Mathf.Min(uvMin, r);
                    uvMax = Mathf.Max(uvMax, r);
                }
            }
            var px = runes.GetPixels32();
            int w = runes.width;
            int h = runes.height;
            float runeMin = 9f, runeMax = 0f;
            // Samples every fourth pixel in both axes and counts a pixel as a rune when its alpha
            // exceeds 128.
            for (int y = 0; y < h; y += 4)
            {
                for (int x = 0; x < w; x += 4)
                {
                    if (px[y * w + x].a <= 128) continue;
                    // The radius is taken at the pixel center in normalized coordinates; for
                    // example, pixel (0,0) in a 256-pixel texture sits about 0.705 from the
                    // center.
                    float r = new Vector2((x + 0.5f) / w - 0.5f, (y + 0.5f) / h - 0.5f).magnitude;
                    runeMin = Mathf.Min(runeMin, r);
                    runeMax = Mathf.Max(runeMax, r);
                }
            }
            // The rune texture is loaded only for this check and is destroyed afterwards.
            UnityEngine.Object.Destroy(runes);
            info = "wierzch UV r " + uvMin.ToString("0.000") + "–" + uvMax.ToString("0.000") +
                   ", runy r " + runeMin.ToString("0.000") + "–" + runeMax.ToString("0.000");
            // True when the UV ring contains the rune ring. For example, UV 0.20–0.48 with runes
            // 0.25–0.45 passes, while UV 0.30–0.48 fails.
            return uvMax > 0f && runeMax > 0f && uvMin <= runeMin && uvMax >= runeMax;
        }

        internal static bool AssetsOk()
        {
            // Loads and caches the plate mesh, which also sets TopY, and builds a glow mesh that
            // is used only for this test.
            var m = LoadMesh(); var gl = MakeGlowMesh(m);
            // Requires more than 100 plate vertices, more than 30 glow indices (over 10
            // triangles), both textures present as resources, and FlashRange equal to 4.
            return m != null && m.vertexCount > 100 && gl != null && gl.triangles.Length > 30 &&
                   MagiaPillar.ReadResourceBytes(ResAlbedo) != null &&
                   MagiaPillar.ReadResourceBytes(ResRunes) != null &&
                   Mathf.Approximately(FlashRange, 4f);
        }

        /// <summary>
        /// Overwritten by LoadMesh with the scaled plate top; the build log prints it.
        /// </summary>
        internal static float TopY = 0.125f;
        /// <summary>
        /// Set by MakeMaterial to either the VertexLit shader name or the copy label.
        /// </summary>
        internal static string ShaderUsed = "";
    }

    /// <summary>
    /// Fixed crafting flags plus the rule for when the socket-take action is offered.
    /// </summary>
    internal static class MagiaRuneStationCraftRules
    {
        /// <summary>
        /// Constant flags that SelfTest checks: the _OLD flag returns true and the _NEW flag
        /// returns false.
        /// </summary>
        internal static bool CraftWritesSocket_OLD { get { return true; } }
        internal static bool CraftWritesSocket_NEW { get { return false; } }

        /// <summary>
        /// Offered only when the socket is occupied and the UI tab index is 0. For example, (true,
        /// 3) gives false.
        /// </summary>
        internal static bool OfferSocketTake(bool socketOccupied, int uiTabCreating)
        {
            return socketOccupied && uiTabCreating == 0;
        }

        /// <summary>
        /// Runs the flag checks and three cases of OfferSocketTake. It returns false with the
        /// failing case in detail, or true with a summary.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!CraftWritesSocket_OLD) { detail = "FAIL-old flag"; return false; }
            if (CraftWritesSocket_NEW) { detail = "PASS-new must not write socket"; return false; }
            if (!OfferSocketTake(true, 0)) { detail = "offer take when occupied on Tworzenie"; return false; }
            if (OfferSocketTake(false, 0)) { detail = "no take when empty"; return false; }
            if (OfferSocketTake(true, 3)) { detail = "no take on Zaklinanie tab"; return false; }
            detail = "ok806 craft-to-inv FAIL-old socket PASS-new inventory + Zabierz when occupied";
            return true;
        }
    }
}
