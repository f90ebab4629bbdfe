using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>
    /// Siatki, materiały i kolizje stołu Norn oraz pylonu.
    /// </summary>
    internal static class MagiaNornModel
    {
        /// <summary>
        /// Names of the child transforms that the builders find or create, and that RefreshMats and
        /// Verify look up again. Renaming one breaks that lookup on objects that were already
        /// built.
        /// </summary>
        internal const string ModelName = "Model";
        internal const string MapName = "MR_StolNornMapa";
        internal const string HeartHost = "MR_StolNornSerce";
        internal const string MarkName = "MR_StolNornZnacznik";
        internal const string Collider45Name = "MR_Zderzacz45";

        /// <summary>
        /// One name per table ring, matched by index to s_rings, RingY and RingTilt. BuildPylon
        /// reuses index 1 for its single ring, so RefreshMats finds the pylon ring under that name.
        /// </summary>
        internal static readonly string[] RingNames = new[] { "MR_StolNornUrd", "MR_StolNornVerdandi", "MR_StolNornSkuld" };

        /// <summary>
        /// Built once by EnsureMeshes and shared by every table and pylon. Callers must not edit
        /// these meshes in place.
        /// </summary>
        static Mesh s_table, s_pylon, s_map, s_mark, s_pylonRing;
        static readonly Mesh[] s_rings = new Mesh[3];
        /// <summary>
        /// Fallback materials, created lazily by BodyMats and DarkMetal and reused on every later
        /// call.
        /// </summary>
        static Material s_fbStone, s_fbGraphite, s_fbGold, s_dark;

        /// <summary>Źródło tekstur stołu i pylonu.</summary>
        internal static string Info = "nie budowano";

        /// <summary>
        /// Turns a geometry part's flat float lists into a Unity mesh: three floats per vertex for
        /// positions and normals, two for UVs. keep filters submeshes: null keeps all of them, and
        /// an index beyond keep's length is dropped. For example, keep {true,true,true,false} on a
        /// four-submesh part leaves three submeshes. That matches the three body materials, and
        /// Verify requires the counts to be equal.
        /// </summary>
        internal static Mesh ToMesh(MagiaNornGeom.Part p, bool[] keep = null)
        {
            var m = new Mesh { name = p.Name };
            int n = p.Count;
            var vs = new Vector3[n]; var ns = new Vector3[n]; var uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                vs[i] = new Vector3(p.V[i * 3], p.V[i * 3 + 1], p.V[i * 3 + 2]);
                ns[i] = new Vector3(p.N[i * 3], p.N[i * 3 + 1], p.N[i * 3 + 2]);
                uv[i] = new Vector2(p.T[i * 2], p.T[i * 2 + 1]);
            }
            m.vertices = vs; m.normals = ns; m.uv = uv;
            // Vertex colours are copied only when C holds exactly four floats per vertex. Any
            // other length leaves the mesh without colours instead of misaligning them.
            if (p.C.Count == n * 4)
            {
                var cs = new Color[n];
                for (int i = 0; i < n; i++) cs[i] = new Color(p.C[i * 4], p.C[i * 4 + 1], p.C[i * 4 + 2], p.C[i * 4 + 3]);
                m.colors = cs;
            }
            // Kept submeshes are renumbered consecutively, so a dropped submesh leaves no empty
            // slot in the material order.
            var use = new List<List<int>>();
            for (int i = 0; i < p.Sub.Length; i++)
                if (keep == null || (i < keep.Length && keep[i])) use.Add(p.Sub[i]);
            m.subMeshCount = use.Count;
            for (int i = 0; i < use.Count; i++) m.SetTriangles(use[i], i);
            m.RecalculateBounds();
            // A failure while computing tangents is only logged; the mesh is still returned with
            // vertices, triangles and bounds set.
            try { m.RecalculateTangents(); } catch (Exception ex) { MagiaLog.Site("Norn.Tangents", ex); }
            return m;
        }

        private static void EnsureMeshes()
        {
            // s_table serves as the built flag. Once it is set, every later call returns at once
            // and all the other shared meshes are assumed to exist.
            if (s_table != null) return;
            // The table's fourth submesh is dropped, so the mesh has three submeshes for stone,
            // graphite and metal.
            s_table = ToMesh(MagiaNornGeom.Table(64), new[] { true, true, true, false });
            var map = new MagiaNornGeom.Part("MR_StolNornMapaTarcza", 1);
            // The map disc has radius 1.8, the same radius ReliefMesh942 uses when it scales the
            // terrain.
            MagiaNornGeom.Disc(map, 0, 1.8f, 0f, 64, mapUv: true);
            s_map = ToMesh(map);
            s_pylon = ToMesh(MagiaNornGeom.Pylon(), new[] { true, true, true, false });
            for (int i = 0; i < 3; i++)
                s_rings[i] = ToMesh(MagiaNornGeom.EnergyRing("MR_StolNornEnergia" + i,
                    MagiaNornGeom.RingR[i], 96, 8));
            s_pylonRing = ToMesh(MagiaNornGeom.RingUniform("MR_PylonNornPierscien", 0.54f, 0.028f, 96, 10));
            s_mark = ToMesh(MagiaNornGeom.Ring("MR_StolNornZnak", 1f, 0.012f, 16, 2, 6));
            // s_runeRim and s_plinth are declared further down but are filled here with the other
            // meshes.
            s_runeRim = ToMesh(MagiaNornGeom.RuneRim943("MR_StolNornRuny943", 1.98f, 1.82f, 1.118f, 24));
            s_plinth = ToMesh(MagiaNornGeom.PlinthOrnament943("MR_StolNornCokol943", 2.12f, 16));
        }

        static Mesh s_runeRim, s_plinth;
        /// <summary>
        /// Adds the rune rim and plinth ornament as two-material children. Both meshes come from
        /// EnsureMeshes, so each block is skipped if that has not run. When RimGlow returns null,
        /// the second slot reuses the first material so the slot count stays two.
        /// </summary>
        static void EnsureRuneRim(Transform model, Material[] mats)
        {
            if (s_runeRim != null)
            {
                var glow = MagiaNornLook943.RimGlow();
                // mats[1] is the graphite slot; in BuildTable it is already the matte clone from
                // TableMats942.
                Material mCiem = (mats != null && mats.Length > 1) ? mats[1] : null;
                Child(model, "MR_StolNornRuny943", s_runeRim, new[] { mCiem, glow ?? mCiem }, false);
            }
            if (s_plinth != null)
            {
                Material mCokol = (mats != null && mats.Length > 0) ? mats[0] : null;
                Material mLoga = MagiaNornLook943.RimGlow();
                Child(model, "MR_StolNornCokol943", s_plinth, new[] { mCokol, mLoga ?? mCokol }, false);
            }
        }

        /// <summary>
        /// Resolves stone, graphite and metal, in that order, through the shared texture resolver.
        /// Any slot it leaves null is filled with a cached fallback. Once s_fbStone exists, later
        /// stoneSrc values no longer change it. The returned order is the submesh order that
        /// BuildTable, BuildPylon and RefreshMats index as 0, 1 and 2.
        /// </summary>
        internal static Material[] BodyMats(Material stoneSrc)
        {
            Material mStone = null, mMetal = null, mDark = null;
            // If the resolver throws, the error is logged and all three slots fall through to the
            // fallbacks below.
            try { MagiaMenhirTex933.Resolve(out mStone, out mMetal, out mDark); }
            catch (Exception ex) { MagiaLog.Site("Norn.Tex", ex); }
            if (mStone == null)
                mStone = s_fbStone ?? (s_fbStone = MagiaMenhirModel930.VlMat("MR_NornKamien",
                    stoneSrc != null ? stoneSrc.mainTexture : null,
                    new Color(0.300f, 0.290f, 0.280f), new Color(0.03f, 0.03f, 0.03f), 0.08f, Color.black));
            if (mDark == null) mDark = s_fbGraphite ??
                (s_fbGraphite = MagiaMenhirModel930.VlMat("MR_NornGrafit", null,
                    new Color(0.16f, 0.16f, 0.18f), new Color(0.25f, 0.25f, 0.28f), 0.5f, Color.black));
            if (mMetal == null) mMetal = s_fbGold ??
                (s_fbGold = MagiaMenhirModel930.VlMat("MR_NornZloto", null,
                    MagiaMenhirModel930.GoldColor, new Color(1f, 0.85f, 0.5f), 0.7f, new Color(0.06f, 0.045f, 0.01f)));
            // Info records each chosen material as name/shader plus the resolver's own info, for
            // diagnostics.
            Info = "kamień " + Name(mStone) + ", grafit " + Name(mDark) +
                ", złoto " + Name(mMetal) + " (" + MagiaMenhirTex933.Info + ")";
            return new[] { MagiaPieceRipple937.Zero(mStone), MagiaPieceRipple937.Zero(mDark), MagiaPieceRipple937.Zero(mMetal) };
        }

        private static T Comp<T>(Component host) where T : Component
        {
            // Get-or-add keeps rebuilds on the same object from stacking duplicate filters or
            // renderers.
            var c = host.GetComponent<T>();
            return c != null ? c : host.gameObject.AddComponent<T>();
        }

        private static string Name(Material m)
        {
            return m == null ? "brak" : m.name + "/" + (m.shader != null ? m.shader.name : "?");
        }

        /// <summary>Rezerwowy materiał ciemnego metalu.</summary>
        internal static Material DarkMetal()
        {
            if (s_dark != null) return s_dark;
            s_dark = MagiaPieceRipple937.Zero(MagiaMenhirModel930.VlMat("MR_NornCiemnyMetal", null,
                new Color(0.22f, 0.17f, 0.1f), new Color(0.5f, 0.4f, 0.2f), 0.6f, Color.black));
            return s_dark;
        }

        internal static Material NewGlow(Color c)
        {
            // Creates a new material on every call, so SetGlow can change one rune's glow without
            // affecting others. It falls back to a vertex-coloured material when VlMat returns
            // null.
            var m = MagiaMenhirModel930.VlMat("MR_NornRuna", MagiaWorldFx.White(),
                c * 0.6f, Color.black, 0.1f, c);
            if (m == null) m = MagiaWorldFx.VertexColored(c);
            return MagiaPieceRipple937.Zero(m);
        }

        /// <summary>Ustawia moc świecenia klonu (k 0..1) kolorem w emisji.</summary>
        internal static void SetGlow(Material m, Color c, float k)
        {
            if (m == null) return;
            // With k = 0.5, emission is half the colour and _Color becomes c × 0.5 (0.3 + 0.4 ×
            // 0.5).
            var e = new Color(c.r * k, c.g * k, c.b * k, 1f);
            if (m.HasProperty("_Emission")) { m.SetColor("_Emission", e);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c * (0.3f + 0.4f * k)); }
            else MagiaWorldFx.SetTint(m, new Color(c.r, c.g, c.b, Mathf.Clamp01(0.3f + 0.7f * k)));
        }

        /// <summary>
        /// Finds a child by name or creates one on the parent's layer, so building again reuses the
        /// same child. A null mats leaves the renderer's existing materials as they are.
        /// </summary>
        private static Transform Child(Transform parent, string name, Mesh mesh,
            Material[] mats, bool shadows)
        {
            var t = parent.Find(name);
            if (t == null)
            {
                var go = new GameObject(name) { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                t = go.transform;
            }
            var mf = Comp<MeshFilter>(t); mf.sharedMesh = mesh;
            var r = Comp<MeshRenderer>(t); if (mats != null) r.sharedMaterials = mats;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return t;
        }

        internal static void BuildTable(Transform model, Material stoneSrc)
        {
            // Meshes must exist before anything below reads s_table, s_map, s_rings or s_mark.
            EnsureMeshes();
            // The table uses matte clones for graphite and metal, while stone stays shared.
            var mats = TableMats942(BodyMats(stoneSrc));
            Comp<MeshFilter>(model).sharedMesh = s_table;
            var mr = Comp<MeshRenderer>(model);
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.On;

            // The map disc sits at height 1.104 with the graphite material; its position is set
            // again on every build.
            Child(model, MapName, s_map, new[] { mats[1] }, false).localPosition =
                new Vector3(0f, 1.104f, 0f);
            for (int i = 0; i < 3; i++)
            {
                var emat = EnergyMat942(i);
                // When EnergyMat942 fails, a ring falls back to the metal material.
                var rt = Child(model, RingNames[i], s_rings[i], new[] { emat ?? mats[2] }, false);
                var outlineRenderer = rt.GetComponent<MeshRenderer>();
                if (outlineRenderer != null)
                {
                    // Ring renderers are left disabled here, and their mesh and transform are
                    // still set up.
                    outlineRenderer.enabled = false;
                    outlineRenderer.receiveShadows = false;
                }
                rt.localPosition = new Vector3(0f, MagiaNornGeom.RingY[i], 0f);
                rt.localRotation = Quaternion.Euler(MagiaNornGeom.RingTilt[i], 0f, 0f);
            }
            EnsureRuneRim(model, mats);
            // Look and thread setup failures are logged, and the build continues so that the
            // heart, mark and colliders still get created.
            try { MagiaNornLook943.ApplyBody(model); }
            catch (Exception ex) { MagiaLog.Site("Norn943.LookBuild", ex); }
            try { MagiaNornThreads943.Ensure(model, false); }
            catch (Exception ex) { MagiaLog.Site("Norn943.NiciPrefab", ex); }
            var host = model.Find(HeartHost);
            if (host == null)
            {
                var go = new GameObject(HeartHost);
                go.transform.SetParent(model, false);
                host = go.transform;
            }
            // The heart host is an empty transform placed 2.55 above the model origin.
            host.localPosition = new Vector3(0f, 2.55f, 0f);

            var mark = Child(model, MarkName, s_mark, new[] { mats[2] }, false); // jeszcze nieaktywny
            // The mark gets the metal material but stays inactive after every build.
            mark.gameObject.SetActive(false);

            // Old colliders and the rotated holder are destroyed immediately rather than at frame
            // end, so a rebuild never leaves old and new colliders side by side.
            foreach (var c in model.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            var leg = model.Find(Collider45Name); if (leg != null) UnityEngine.Object.DestroyImmediate(leg.gameObject);
            var leg45 = new GameObject(Collider45Name);
            leg45.transform.SetParent(model, false);
            leg45.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
            // Each box in TableBoxes is added twice: once on the model and once on a child turned
            // 45° about Y. b[0] is the centre height, b[1] the square width on X and Z, and b[2]
            // the height. Two square boxes at 0° and 45° give an octagonal footprint.
            foreach (var host45 in new[] { model.gameObject, leg45 })
                foreach (var b in MagiaNorn940Rules.TableBoxes)
                {
                    var col = host45.AddComponent<BoxCollider>();
                    col.center = new Vector3(0f, b[0], 0f);
                    col.size = new Vector3(b[1], b[2], b[1]);
                }
        }

        internal static void BuildPylon(Transform model, Material stoneSrc)
        {
            EnsureMeshes();
            // The pylon uses the body materials without the matte clones.
            var mats = BodyMats(stoneSrc);
            Comp<MeshFilter>(model).sharedMesh = s_pylon;
            var mr = Comp<MeshRenderer>(model);
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.On;

            // The ring and the heart host share height 2.95 so the heart sits inside the ring.
            Child(model, RingNames[1], s_pylonRing, new[] { mats[2] }, false)
                .localPosition = new Vector3(0f, 2.95f, 0f);
            var host = model.Find(HeartHost);
            if (host == null) { var go = new GameObject(HeartHost); go.transform.SetParent(model, false); host = go.transform; }
            host.localPosition = new Vector3(0f, 2.95f, 0f);

            foreach (var c in model.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            // Direction 1 is the Y axis. A centre of 1.225 with height 2.45 puts the capsule
            // bottom at the model origin.
            var col = model.gameObject.AddComponent<CapsuleCollider>();
            col.direction = 1; col.radius = 0.40f; col.height = 2.45f; col.center = new Vector3(0f, 1.225f, 0f);
        }

        /// <summary>Odświeża materiały na istniejących bytach.</summary>
        internal static void RefreshMats(Transform model, bool pylon)
        {
            if (model == null) return;
            // Materials are resolved again each time. Matte942 caches by source, so unchanged
            // sources give back the same table clones.
            Material[] ripple = BodyMats(null);
            var mats = pylon ? ripple : TableMats942(ripple);
            var body = model.GetComponent<MeshRenderer>();
            if (body != null) body.sharedMaterials = mats;
            if (!pylon)
            {
                try { MagiaNornLook943.ApplyBody(model); }
                catch (Exception ex) { MagiaLog.Site("Norn943.LookRef", ex); }
                try { MagiaNornThreads943.Ensure(model, false); }
                catch (Exception ex) { MagiaLog.Site("Norn943.NiciRef", ex); }
            }
            // Only the pylon's ring is re-materialled here; table rings keep their energy
            // materials.
            if (pylon) { var rt = model.Find(RingNames[1]); var rtr = rt != null ? rt.GetComponent<MeshRenderer>() : null;
                if (rtr != null) rtr.sharedMaterials = new[] { mats[2] }; }
            // The mark exists only on tables, so for a pylon this normally finds nothing.
            var mk = model.Find(MarkName);
            var mr2 = mk != null ? mk.GetComponent<MeshRenderer>() : null;
            if (mr2 != null) mr2.sharedMaterials = new[] { mats[2] };
        }

        /// <summary>Świeży materiał mapy dla każdego wywołania (nie wspólny).</summary>
        internal static Material NewMapMat(Vector3 at, float range)
        {
            Texture tex = null; float world = 0f;
            // The world width is texture size × pixel size. Without a minimap, tex stays null and
            // world stays 0, and SetMapWindow then leaves the window unset.
            try { var mm = Minimap.instance; if (mm != null) { tex = mm.m_mapTexture; world = mm.m_textureSize * mm.m_pixelSize; } }
            catch (Exception ex) { MagiaLog.Site("Norn.MapTex", ex); }
            var m = MagiaMenhirModel930.VlMat(MapName, tex, Color.white,
                new Color(0.04f, 0.04f, 0.04f), 0.04f, new Color(0.05f, 0.055f, 0.05f));
            if (m == null) return null;
            // Matte properties are applied before ApplyMap, so ApplyMap's settings win where the
            // two overlap.
            MatteProps942(m, 0.02f, 0.02f);
            MagiaNornLook943.ApplyMap(m);
            SetMapWindow(m, tex, world, at, range);
            return m;
        }

        internal static void SetMapWindow(Material m, Texture tex, float world, Vector3 at, float range)
        {
            // Maps a world position to UVs on a map centred at world origin. With world = 10000,
            // range = 500 and at = (1000, 0, −2000): frac = 0.1, u = 0.6, v = 0.3, and the offset
            // is (0.55, 0.25). This shows a 1000 m window centred on at. The clamp keeps the scale
            // between a tiny non-zero value and the whole map.
            if (m == null || tex == null || world <= 1f) return;
            m.mainTexture = tex;
            float frac = Mathf.Clamp(2f * range / world, 0.0001f, 1f);
            float u = at.x / world + 0.5f, v = at.z / world + 0.5f;
            m.mainTextureScale = new Vector2(frac, frac);
            m.mainTextureOffset = new Vector2(u - frac * 0.5f, v - frac * 0.5f);
        }

        // ── 9.42: własne klony materiałów zamiast zmieniania współdzielonych ─────
        static readonly Dictionary<int, Material> s_matte = new Dictionary<int, Material>();

        /// <summary>Klon per-ID z wygaszonym połyskiem.</summary>
        internal static Material Matte942(Material src, float smooth, float spec)
        {
            if (src == null) return null;
            int id = src.GetInstanceID();
            // The first call's smooth and spec values stick. Later calls for the same source
            // return the cached clone, even with other values.
            if (s_matte.TryGetValue(id, out var c) && c != null) return c;
            c = new Material(src) { name = src.name + "_Mat942" };
            MatteProps942(c, smooth, spec);
            s_matte[id] = c;
            return c;
        }

        internal static void MatteProps942(Material m, float smooth, float spec)
        {
            // Sets only the gloss and specular properties the shader actually has. The two
            // gloss-map keywords are disabled in every case, and any error is logged and
            // swallowed.
            if (m == null) return;
            try
            {
                foreach (var pn in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale", "_MetalGloss" })
                    if (m.HasProperty(pn)) m.SetFloat(pn, smooth);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(spec, spec, spec, 1f));
                if (m.HasProperty("_Shininess")) m.SetFloat("_Shininess", 0.03f);
                if (m.HasProperty("_SpecularHighlights")) { m.SetFloat("_SpecularHighlights", 0f); m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); }
                if (m.HasProperty("_GlossyReflections")) { m.SetFloat("_GlossyReflections", 0f); m.EnableKeyword("_GLOSSYREFLECTIONS_OFF"); }
                foreach (var tn in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_GlossMap" })
                    if (m.HasProperty(tn)) m.SetTexture(tn, null);
                if (m.HasProperty("_UseGlossmap")) m.SetFloat("_UseGlossmap", 0f);
                m.DisableKeyword("_METALLICGLOSSMAP");
                m.DisableKeyword("_SPECGLOSSMAP");
            }
            catch (Exception ex) { MagiaLog.Site("Norn942.Mat", ex); }
        }

        /// <summary>Materiały stołu: kamień bez zmian, grafit i metal matowione.</summary>
        static Material[] TableMats942(Material[] m)
        {
            // Arrays shorter than three are returned untouched. A null clone falls back to the
            // original material.
            if (m == null || m.Length < 3) return m;
            return new[] { m[0],
                Matte942(m[1], 0.06f, 0.04f) ?? m[1], Matte942(m[2], 0.25f, 0.12f) ?? m[2] };
        }

        /// <summary>Materiał energii pierścienia i.</summary>
        internal static Material EnergyMat942(int i)
        {
            // The colour comes from NornColors[i] with alpha 0.85. Queue 3050 draws after Unity's
            // default transparent queue of 3000.
            var col = new Color(MagiaNornRules.NornColors[i][0], MagiaNornRules.NornColors[i][1],
                MagiaNornRules.NornColors[i][2], 0.85f);
            try
            {
                var m = MagiaWorldFx.VertexColored(col);
                if (m != null) { m.name = "MR_StolNornEnergia" + i; m.renderQueue = 3050; }
                return m;
            }
            catch (Exception ex) { MagiaLog.Site("Norn942.Energia", ex); return null; }
        }

        /// <summary>
        /// Siatka rzeźby terenu w zasięgu, liczona z wysokości generatora świata.
        /// </summary>
        internal static Mesh ReliefMesh942(Vector3 at, float range, out string info)
        {
            // Returns null with the reason in info when no world generator exists or range is 1 or
            // less.
            info = "brak generatora"; var wg = WorldGenerator.instance; if (wg == null || range <= 1f) return null;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // With range = 90, k = 50, so the disc edge at 1.8 samples terrain 90 m away.
            float k = range / 1.8f; // metry świata na jednostkę promienia tarczy
            float mn = float.MaxValue, mx = float.MinValue;
            // Heights are cached by coordinates rounded to thousandths: x goes in the high 32 bits
            // and z is XORed into the low bits. Coordinates repeated between the min/max pass and
            // ReliefDisc are then not sampled twice.
            var cache = new Dictionary<long, float>();
            const int R = 22, S = 72;

            Func<float, float, float> H = delegate (float x, float z)
            {
                long key = ((long)Mathf.RoundToInt(x * 1000f) << 32) ^ (uint)Mathf.RoundToInt(z * 1000f);
                float h;
                if (cache.TryGetValue(key, out h)) return h;
                h = wg.GetHeight(at.x + x * k, at.z + z * k); cache[key] = h; return h;
            };
            // The min/max pass samples the centre once plus 22 rings of 72 spokes, 1585 points in
            // all.
            for (int ri = 0; ri <= R; ri++) for (int si = 0; si < (ri == 0 ? 1 : S); si++)
                { float r = 1.8f * ri / R; double a = 2 * Math.PI * si / S;
                  float h = H(r * (float)Math.Cos(a), r * (float)Math.Sin(a));
                  if (h < mn) mn = h; if (h > mx) mx = h; }
            // Each height is normalised with the sampled min, max and the water level (30 when
            // ZoneSystem is absent) before ReliefDisc builds the geometry.
            var part = MagiaNornGeom.ReliefDisc("MR_StolNornMapaRzezba", 1.8f, R, S,
                delegate (float x, float z) { return MagiaNorn942Rules.Norm01(H(x, z), mn, mx, water); }, 0.1f);
            var mesh = ToMesh(part);
            // Normals are recomputed from the displaced surface, replacing the normals stored in
            // the part.
            try { mesh.RecalculateNormals(); } catch (Exception ex) { MagiaLog.Site("Norn942.Normalne", ex); }
            info = "teren " + mn.ToString("0") + "–" + mx.ToString("0") + " m, " + part.Count + " wierzchołków";
            return mesh;
        }

        // ── weryfikacja: niekompletny byt = nie wystawiać ───────────
        internal static bool Verify(GameObject go, bool pylon, out string why)
        {
            // Checks the Model child, its mesh, and that the material count equals the submesh
            // count. Tables must also have the map and heart children. why carries the first
            // failing reason, or "ok".
            why = "ok"; var m = go != null ? go.transform.Find(ModelName) : null;
            if (m == null) { why = "brak Model"; return false; }
            var mf = m.GetComponent<MeshFilter>(); var r = m.GetComponent<MeshRenderer>();
            if (mf == null || mf.sharedMesh == null) { why = "brak siatki"; return false; }
            // BuildTable meets this check because its three kept submeshes get three materials.
            if (r == null || r.sharedMaterials == null || r.sharedMaterials.Length != mf.sharedMesh.subMeshCount)
            { why = "materiały ≠ podsiatki"; return false; }
            if (!pylon && (m.Find(MapName) == null || m.Find(HeartHost) == null)) { why = "brak mapy/serca"; return false; }
            return true;
        }
    }
}
