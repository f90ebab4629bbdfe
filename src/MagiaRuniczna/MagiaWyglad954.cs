/*
 * Builds replacement visuals and small pieces of behaviour for the mod's decoration prefabs. Apply
 * picks a builder by prefab name, and each builder then hides or removes the stock parts and adds
 * child objects whose names start with "MR954_". The cauldron's component changes run even on a
 * headless server; every builder that only changes visuals returns early when there is no graphics
 * device. Materials and textures are generated procedurally on first use and kept in static
 * fields, so all prefabs share them. Other code calls several internal helpers directly: the
 * circle podium, the anvil plinth, map stripping and UV rescaling, candle flames and the crystal
 * colliders.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using SoftReferenceableAssets;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// All state lives in static fields, so every cached material, texture and flame template is
    /// shared by each object this class touches, for as long as the process runs.
    /// </summary>
    internal static class MagiaWyglad954
    {
        /// <summary>
        /// The null-conditional call means nothing is logged, and nothing throws, when the plugin
        /// logger has not been set yet.
        /// </summary>
        private static void Info(string s) => MagiaRunicznaPlugin.Log?.LogInfo(LogPrefix + s);

        internal const string LogPrefix = "0.40.954 wygląd: ";

        /// <summary>
        /// These are filled lazily by StoneBand, BronzeBand, Stone, RugMat and Dark. The getters
        /// test for null, and a Unity object that has been destroyed compares equal to null, so
        /// such a material is rebuilt on the next request.
        /// </summary>
        private static Material s_stoneBand, s_bronzeBand, s_stone, s_rug, s_dark;
        /// <summary>
        /// AnvilStripMaps runs for every anvil material, and this flag limits its diagnostic log
        /// line to the first call.
        /// </summary>
        private static bool s_anvilLogged;
        private static bool s_cut4127;
        /// <summary>
        /// This holds a particle object inside the loaded candle prefab. It is only ever cloned
        /// with Instantiate and is never placed in the scene itself.
        /// </summary>
        private static GameObject s_flameTpl;
        /// <summary>
        /// This is the fallback banner texture. Its pixels map straight onto the rune grid and
        /// ignore the mesh UV layout.
        /// </summary>
        private static Texture2D s_bannerTex;
        /// <summary>
        /// ClothTex bakes these pixels from the first mesh that yields a fit. Later meshes still
        /// get their own scale and offset, but they reuse this texture.
        /// </summary>
        private static Texture2D s_clothTex;
        /// <summary>
        /// The key packs only the RGB channels, each truncated to 8 bits. Colours that differ by
        /// less than one step in every channel share an entry, and so do two requests for the same
        /// colour with different metal or gloss values.
        /// </summary>
        private static readonly Dictionary<int, Material> s_glass = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> s_lit = new Dictionary<int, Material>();
        /// <summary>
        /// When this is set, ClothTex logs about 24 sampled vertex positions with their UVs, to
        /// help check how the banner was fitted.
        /// </summary>
        private static bool s_clothDbg = false;

        /// <summary>
        /// Callers pick from this palette with a modulo index, so any non-negative index lands on
        /// one of the six colours.
        /// </summary>
        private static readonly Color[] Potions =
        {
            new Color(0.55f, 0.30f, 0.90f), new Color(0.25f, 0.75f, 0.45f),
            new Color(0.95f, 0.62f, 0.20f), new Color(0.30f, 0.55f, 0.95f),
            new Color(0.85f, 0.25f, 0.35f), new Color(0.70f, 0.85f, 0.95f),
        };

        /// <summary>
        /// Returns true on the Null graphics device, which is what a headless server reports. If
        /// the query itself throws, the error is logged and the code acts as if there were no
        /// graphics.
        /// </summary>
        private static bool NoGfx()
        {
            try
            {
                return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954#L18", ex); return true; }
        }

        #region Dyspozytor

        /// <summary>
        /// A null prefab name becomes "", which matches no case, so nothing happens. An exception
        /// is logged together with the prefab name, and any changes made before it stay in place.
        /// </summary>
        internal static void Apply(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            if (go == null) return;
            string p = e.Prefab ?? "";
            try
            {
                // Logika kociołka działa także bez grafiki (serwer)
                if (p == "MagiaRuniczna_Kociolek944")
                {
                    // The component changes come before the graphics check because they alter
                    // gameplay objects, and those must match on a server that draws nothing.
                    KociolekLogic(go);
                    if (!NoGfx()) KociolekLook(go);
                    return;
                }
                // From here on every case only changes visuals, so a headless process skips them
                // all.
                if (NoGfx()) return;
                // Any prefab name not listed here is left untouched.
                switch (p)
                {
                    case "MagiaRuniczna_Polka944": Polka(go); break;
                    case "MagiaRuniczna_Zioly944": Stojak(go); break;
                    case "MagiaRuniczna_Mozdzierz944": Mozdzierz(go); break;
                    case "MagiaRuniczna_Sztandar944": Sztandar(go); break;
                    case "MagiaRuniczna_KragDywan944": KragDywan(go); break;
                    case "MagiaRuniczna_Grimoire944": Lektorium(go); break;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.Apply " + p, ex); }
        }

        #endregion

        #region Części

        /// <summary>
        /// Converts the geometry data with ToMesh, passing true, and then fixes the tangents on
        /// flat faces. Every lathe or plinth built from the geometry rules in this class goes
        /// through this helper.
        /// </summary>
        private static Mesh M(MagiaGeom953Rules.Data d, string name)
        {
            var mesh = MagiaRunWyglad952.ToMesh(d, name, true);
            FlatTangents(mesh);
            return mesh;
        }

        /// <summary>
        /// Every vertex whose normal is within about 8 degrees of straight up or down gets the
        /// tangent (1,0,0,1), so flat caps share one tangent frame. For example, the normal (0,1,0)
        /// gets that tangent, while (0,0.9,0.43) keeps its own. The method does nothing when either
        /// array is missing or their lengths differ.
        /// </summary>
        private static void FlatTangents(Mesh m)
        {
            try
            {
                var ns = m.normals;
                var ts = m.tangents;
                if (ns == null || ts == null || ts.Length != ns.Length) return;
                for (int i = 0; i < ns.Length; i++)
                    if (Mathf.Abs(ns[i].y) > 0.99f) ts[i] = new Vector4(1f, 0f, 0f, 1f);
                // The arrays read from the mesh are copies, so the edited tangents have to be
                // written back for the change to take effect.
                m.tangents = ts;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.FlatTangents", ex); }
        }

        /// <summary>
        /// The "MR954_" prefix is what HideVanilla looks for to leave a part visible. Copying the
        /// parent's layer keeps raycasts and camera culling the same as for the stock parts.
        /// </summary>
        private static Transform PartM(Transform parent, string name, Mesh mesh, Material mat)
        {
            var t = MagiaRunWyglad952.Part(parent, name, mesh, mat);
            t.name = "MR954_" + name;
            t.gameObject.layer = parent.gameObject.layer;
            return t;
        }

        /// <summary>
        /// Passing false to SetParent keeps the local transform at identity, so the group sits
        /// exactly at the prefab's origin and child offsets are in the prefab's own space.
        /// </summary>
        private static Transform Group(GameObject go, string name)
        {
            var g = new GameObject("MR954_" + name) { layer = go.layer };
            g.transform.SetParent(go.transform, false);
            return g.transform;
        }

        /// <summary>
        /// Only the renderer's own object name is checked, not its parents' names. Every part built
        /// through PartM carries the prefix itself, so it stays visible.
        /// </summary>
        private static void HideVanilla(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // Particle renderers were skipped just above so that animated effects such as fire
                // keep running. Every other stock renderer is disabled, including those on
                // inactive children, and none is destroyed.
                if (!(r.gameObject.name ?? "").StartsWith("MR954_", StringComparison.Ordinal)) r.enabled = false;
            }
        }

        /// <summary>
        /// Trigger colliders stay on, so interaction and detection areas keep working; only the
        /// colliders that physically block are turned off.
        /// </summary>
        private static void SolidCollidersOff(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) c.enabled = false;
        }

        /// <summary>
        /// Find without a slash only searches direct children. DestroyImmediate removes the object
        /// at once, so any Find or measurement that runs afterwards in the same frame no longer
        /// sees it.
        /// </summary>
        private static void DropChild(GameObject go, string name)
        {
            var t = go.transform.Find(name);
            if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }

        /// <summary>
        /// The box sits on its own child object, so it can be told apart from the stock colliders
        /// that SolidCollidersOff has just disabled.
        /// </summary>
        private static BoxCollider AddBox(GameObject go, Vector3 center, Vector3 size)
        {
            var g = new GameObject("MR954_Zderzacz") { layer = go.layer };
            g.transform.SetParent(go.transform, false);
            var box = g.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        /// <summary>
        /// Searches depth-first, checking a node before its children, and returns the first
        /// transform whose name matches exactly; t itself can be the result. Returns null when
        /// nothing matches or t is null.
        /// </summary>
        internal static Transform FindDeep(Transform t, string name)
        {
            if (t == null) return null;
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        #endregion

        #region Materiały

        /// <summary>
        /// Both band getters build their material once and return the cached one after that. Only
        /// the background colour and the texture label differ between them.
        /// </summary>
        internal static Material StoneBand()
        {
            if (s_stoneBand == null) s_stoneBand = BandOn(new Color(0.47f, 0.45f, 0.42f), "kamien_runy");
            return s_stoneBand;
        }

        internal static Material BronzeBand()
        {
            if (s_bronzeBand == null) s_bronzeBand = BandOn(new Color(0.26f, 0.20f, 0.15f), "braz_runy");
            return s_bronzeBand;
        }

        /// <summary>
        /// Builds a 64×64 texture by multiplying the base grey by noise. The noise is sampled at
        /// (5x+1, 3y+2), so it changes faster along x than along y. The material has no emission
        /// map, and its emission colour is black.
        /// </summary>
        private static Material Stone()
        {
            if (s_stone != null) return s_stone;
            const int n = 64;
            var c = new Color32[n * n];
            var baseC = new Color(0.44f, 0.42f, 0.40f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // The noise factor scales all three channels together, so the hue stays the
                    // same and only the brightness varies from pixel to pixel.
                    var col = baseC * MagiaRunWyglad952Rules.Noise(x * 5 + 1, y * 3 + 2);
                    c[y * n + x] = new Color(col.r, col.g, col.b, 1f);
                }
            s_stone = Calm(MagiaRunWyglad952.Textured(
                MagiaRunWyglad952.Tex(c, n, n, "MR954_kamien"), null, Color.black, "kamien954"));
            return s_stone;
        }

        /// <summary>
        /// Lit caches by colour, so this is the same material that a direct Lit call with this
        /// colour would get.
        /// </summary>
        private static Material Dark()
        {
            if (s_dark == null) s_dark = Lit(new Color(0.10f, 0.08f, 0.07f), 0.2f, 0.2f);
            return s_dark;
        }

        /// <summary>
        /// Builds a 512×64 band texture. Pixels where BandGold is true become gold, and the rest
        /// become the background colour scaled by noise. A matching emission mask is white under
        /// the gold and black elsewhere, so only the rune pattern glows in the GoldEmission colour.
        /// A new material is built on every call; the cached getters above are what keep this to
        /// one build per band.
        /// </summary>
        internal static Material BandOn(Color bg, string who)
        {
            int w = 512, h = 64;
            var c = new Color32[w * h];
            var em = new Color32[w * h];
            var gold = MagiaRunWyglad952.C(MagiaRunWyglad952Rules.Gold, 1f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Noise is sampled once per pixel and used on both branches: gold brightness
                    // only moves between 0.92 and 1.0 times the noise term, while the background
                    // is multiplied by the full noise value.
                    bool isGold = MagiaRunWyglad952Rules.BandGold(x, y);
                    float nz = MagiaRunWyglad952Rules.Noise(x * 3 + 7, y * 5 + 3);
                    var col = isGold ? gold * (0.92f + 0.08f * nz) : bg * nz;
                    c[y * w + x] = new Color(col.r, col.g, col.b, 1f);
                    em[y * w + x] = isGold ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
                }
            return Calm(MagiaRunWyglad952.Textured(
                MagiaRunWyglad952.Tex(c, w, h, "MR954_" + who),
                MagiaRunWyglad952.Tex(em, w, h, "MR954_" + who + "_em"),
                MagiaRunWyglad952.C(MagiaRunWyglad952Rules.GoldEmission, 1f), who));
        }

        /// <summary>
        /// Zeroes each noise, ripple, push and sway distance the material actually has, and turns
        /// off the matching keywords and the rain keyword, so the surface does not shift or ripple
        /// like plants or water. The same material is returned, and a null input comes back as
        /// null.
        /// </summary>
        internal static Material Calm(Material m)
        {
            if (m == null) return m;
            foreach (var prop in new[] { "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance", "_PushDistance", "_SwayDistance" })
                if (m.HasProperty(prop)) m.SetFloat(prop, 0f);
            foreach (var kw in new[] { "_VALUENOISE_ON", "_VALUENOISEVERTEX_ON", "_ADDRAIN_ON" })
                m.DisableKeyword(kw);
            return m;
        }

        /// <summary>
        /// Every glass colour gets alpha 0.72, and its emission is set to 22% of its own RGB so the
        /// vessels glow faintly in their own hue. A cached entry that has been destroyed fails the
        /// null test and is replaced.
        /// </summary>
        private static Material GlassCol(Color c)
        {
            // Shift binds tighter than OR here. For example, (0.55, 0.30, 0.90) truncates to 140,
            // 76 and 229, and packs as 140<<16 | 76<<8 | 229.
            int key = (int)(c.r * 255f) << 16 | (int)(c.g * 255f) << 8 | (int)(c.b * 255f);
            Material m;
            if (s_glass.TryGetValue(key, out m) && m != null) return m;
            m = MagiaShader949.NewGlassLit(new Color(c.r, c.g, c.b, 0.72f), "954_szklo");
            MagiaShader949.SetEmission(m, new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f));
            s_glass[key] = m;
            return m;
        }

        /// <summary>
        /// Metallic and glossiness are only written when the shader has those properties. They are
        /// not part of the cache key.
        /// </summary>
        private static Material Lit(Color c, float metal, float gloss)
        {
            int key = (int)(c.r * 255f) << 16 | (int)(c.g * 255f) << 8 | (int)(c.b * 255f);
            Material m;
            if (s_lit.TryGetValue(key, out m) && m != null) return m;
            m = MagiaShader949.NewLit(c, "954_mat");
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            s_lit[key] = m;
            return m;
        }

        #endregion

        #region Krąg z run i kowadło

        /// <summary>
        /// Swaps the podium mesh for a 64-segment lathe that has a marked band, and gives the mesh
        /// filter and the mesh collider the same mesh. Physics changes even without graphics, while
        /// the banded stone material is only applied when there is a device. On a null podium or on
        /// an exception the caller gets back its old mesh, so it can keep holding a valid mesh.
        /// </summary>
        internal static Mesh KragPodest(GameObject ped, GameObject inlay, MeshCollider col, Mesh old)
        {
            try
            {
                if (ped == null) return old;
                var mesh = M(MagiaGeom954Rules.LatheMarked(MagiaGeom954Rules.KragPodiumProfile(), 64, MagiaGeom954Rules.KragPodiumBand), "MR954_KragPodest");
                var mf = ped.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = mesh;
                if (col != null) col.sharedMesh = mesh;
                if (!NoGfx())
                {
                    var mr = ped.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterial = StoneBand();
                }
                // The inlay's renderer is disabled and the object is also deactivated, so it
                // disappears whether or not something later turns the renderer back on.
                if (inlay != null)
                {
                    var r = inlay.GetComponent<Renderer>();
                    if (r != null) r.enabled = false;
                    inlay.SetActive(false);
                }
                // The height in this log line is a fixed number; it is not measured from the mesh
                // just built.
                Info("Krąg: kamienny podest do " + 0.282f.ToString("0.000") + " m, bez czarnego pierścienia");
                return mesh;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.KragPodest", ex); return old; }
        }

        /// <summary>
        /// Only a direct child named MR946_Cokol is replaced. If it is missing, or there is no
        /// graphics device, the anvil is left as it is.
        /// </summary>
        internal static void AnvilCokol(Transform root)
        {
            try
            {
                if (root == null || NoGfx()) return;
                var cokol = root.Find("MR946_Cokol");
                if (cokol == null) return;
                // The two numbers are half-extents: 0.475 and 0.41 give the 0.95 m by 0.82 m
                // footprint that the log line reports.
                var mesh = M(MagiaGeom954Rules.BoxPlinth(MagiaGeom954Rules.AnvilPedProfile(), 0.475f, 0.41f, MagiaGeom954Rules.AnvilPedBand), "MR954_KowadloCokol");
                var mf = cokol.GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = mesh;
                var mr = cokol.GetComponent<MeshRenderer>();
                if (mr != null) mr.sharedMaterial = BronzeBand();
                Info("Kowadło: cokół 0,95×0,32×0,82 m z pasem run");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.AnvilCokol", ex); }
        }

        /// <summary>
        /// Clears every texture slot except the main and emission maps, and records each removed
        /// texture's name and size for the log. It then turns off the keywords for normal,
        /// metallic, parallax, detail, snow and rain, and zeroes the ripple distance, so only the
        /// plain albedo and emission are left.
        /// </summary>
        internal static void AnvilStripMaps(Material m)
        {
            if (m == null) return;
            try
            {
                var zdj = new System.Text.StringBuilder();
                foreach (var prop in m.GetTexturePropertyNames())
                {
                    if (prop == "_MainTex" || prop == "_EmissionMap") continue;
                    var t = m.GetTexture(prop);
                    if (t == null) continue;
                    zdj.Append(' ').Append(prop).Append('=').Append(t.name).Append(' ')
                       .Append(t.width).Append('×').Append(t.height);
                    m.SetTexture(prop, null);
                }
                foreach (var kw in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_PARALLAXMAP", "_DETAIL_MULX2", "_ADDSNOW_ON", "_ADDRAIN_ON" })
                    m.DisableKeyword(kw);
                if (m.HasProperty("_RippleDistance")) m.SetFloat("_RippleDistance", 0f);
                // The flag is only set here, so the summary is logged once per process even though
                // many anvil materials pass through this method.
                if (!s_anvilLogged)
                {
                    s_anvilLogged = true;
                    Info("Kowadło: zdjęte mapy z atlasu kuźni:" + (zdj.Length > 0 ? zdj.ToString() : " brak")
                        + " (shader " + m.shader.name + ")");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.AnvilStripMaps", ex); }
        }

        /// <summary>
        /// Grows the filled area of an n×n grid by one cell ring per pass. Each empty cell copies
        /// its position from the first filled neighbour, checked in the order left, right, y-1,
        /// y+1. Cells filled during a pass are marked only after the pass ends, so they cannot feed
        /// other cells in the same pass. For example, with n=3 and only the centre filled, pass 1
        /// fills the four edge midpoints and pass 2 fills the corners. Both arrays must hold at
        /// least n*n entries.
        /// </summary>
        internal static void DilateUv(int n, Vector3[] pos, bool[] filled, int passes)
        {
            var added = new List<int>();
            for (int pass = 0; pass < passes; pass++)
            {
                added.Clear();
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        int p = y * n + x;
                        if (filled[p]) continue;
                        int src = -1;
                        if (x > 0 && filled[p - 1]) src = p - 1;
                        else if (x + 1 < n && filled[p + 1]) src = p + 1;
                        else if (y > 0 && filled[p - n]) src = p - n;
                        else if (y + 1 < n && filled[p + n]) src = p + n;
                        // The chosen cell goes into the list instead of being marked at once; that
                        // is what limits each pass to one ring.
                        if (src >= 0) { pos[p] = pos[src]; added.Add(p); }
                    }
                foreach (var p in added) filled[p] = true;
            }
        }

        /// <summary>
        /// Mapuje UV na zakres 0,02–0,98.
        /// </summary>
        internal static Vector2[] AnvilUvFill(Mesh mesh, Vector2[] uv)
        {
            // Finds the UV bounding box and asks UvFill for a map laid out as [u offset, u scale,
            // v offset, v scale]. A null map means the UVs stay as they are. Null or empty input
            // is returned unchanged, and so is the input when an exception occurs.
            try
            {
                if (uv == null || uv.Length == 0) return uv;
                float u0 = float.MaxValue, v0 = float.MaxValue, u1 = float.MinValue, v1 = float.MinValue;
                foreach (var q in uv) { u0 = Mathf.Min(u0, q.x); v0 = Mathf.Min(v0, q.y); u1 = Mathf.Max(u1, q.x); v1 = Mathf.Max(v1, q.y); }
                float w = u1 - u0, h = v1 - v0;
                // When UvFill declines, the log line still shows the measured range, followed by a
                // note that nothing changed.
                var map = MagiaGeom954Rules.UvFill(u0, v0, w, h);
                Info("Kowadło: UV " + u0.ToString("0.000") + ".." + u1.ToString("0.000") + " × "
                     + v0.ToString("0.000") + ".." + v1.ToString("0.000")
                     + (map == null ? " – bez zmian" : " → 0,02..0,98"));
                if (map == null) return uv;
                var n = new Vector2[uv.Length];
                // For example, with the range 0.25..0.75 and a map of 0.02 and 1.92 for u, u=0.25
                // becomes 0.02 and u=0.75 becomes 0.02 + 0.5×1.92 = 0.98.
                for (int i = 0; i < uv.Length; i++)
                    n[i] = new Vector2(map[0] + (uv[i].x - u0) * map[1], map[2] + (uv[i].y - v0) * map[3]);
                // A mesh whose CPU data is not readable cannot take new UVs, but the remapped
                // array is still returned so the caller can apply it some other way.
                if (mesh != null && mesh.isReadable) mesh.uv = n;
                return n;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.AnvilUvFill", ex); return uv; }
        }

        #endregion

        #region Lektorium

        /// <summary>
        /// Turns the grimoire's display into a lectern. The named base and desk pieces are hidden,
        /// the visual root is scaled by 5.6, the desk is lifted to the height given by the rules,
        /// and a post with feet is built under the prefab root. Parts under vis or desk are
        /// therefore in pre-scale units, while the post group's parts are in metres. The method
        /// returns without changes if either GrimoireVis or Desk is missing.
        /// </summary>
        private static void Lektorium(GameObject go)
        {
            var vis = go.transform.Find("GrimoireVis");
            if (vis == null) return;
            var desk = vis.Find("Desk");
            if (desk == null) return;
            Material wood = null;
            var board = desk.Find("DeskBoard");
            // The board's material is read before the loops below disable its renderer; the
            // material stays readable after that. Graphite is used when there is no board or no
            // material.
            if (board != null) wood = board.GetComponent<Renderer>()?.sharedMaterial;
            if (wood == null) wood = MagiaRunWyglad952.Graphite();
            int off = 0;
            // Only direct children are checked, and only renderers that are still enabled are
            // counted. A second run therefore reports zero hidden parts instead of counting them
            // again.
            foreach (var nm in new[] { "Base0", "Base1", "Base2", "BaseFit", "Col", "Ring", "Capital" })
                foreach (Transform ch in vis)
                    if (ch.name == nm)
                    {
                        var r = ch.GetComponent<Renderer>();
                        if (r != null && r.enabled) { r.enabled = false; off++; }
                    }
            foreach (var nm in new[] { "DeskBoard", "DeskUnder", "Lip", "Apron", "Groove", "DeskFit" })
                foreach (Transform ch in desk)
                    if (ch.name == nm)
                    {
                        var r = ch.GetComponent<Renderer>();
                        if (r != null && r.enabled) { r.enabled = false; off++; }
                    }
            // Anything placed under vis has to be divided by this scale to land at a height given
            // in metres, which is why the desk, the light and the motes divide deskY by it.
            const float scale = 5.6f;
            float deskY = MagiaGeom954Rules.LecternDeskY991;
            vis.localScale = Vector3.one * scale;
            // The desk's height is set in vis space, so deskY / 5.6 ends up at deskY after the
            // scale.
            desk.localPosition = new Vector3(0f, deskY / scale, 0f);
            var top = PartM(desk, "LektBlat", MagiaRunWyglad952.BoxMesh(0.225f, 0.010f, 0.165f, 1), wood);
            top.localPosition = new Vector3(0f, -0.005f, 0f);
            var strip = desk.Find("Ribbon1");
            // The new top is 0.165 deep, so its front edge is at 0.0825. The ribbon at 0.0865 and
            // the rune strip at 0.0875 sit just in front of that edge.
            if (strip != null) strip.localPosition = new Vector3(strip.localPosition.x, strip.localPosition.y, 0.0865f);
            PartM(desk, "LektListwa", MagiaRunWyglad952.BoxMesh(0.225f, 0.012f, 0.010f, 2), MagiaRunWyglad952.Band())
                .localPosition = new Vector3(0f, 0.002f, 0.0875f);
            // The two frame rails go at x = ±0.225 × 0.4 = ±0.09 in desk space, under the top's
            // outer thirds.
            foreach (float z in new[] { -1f, 1f })
                PartM(desk, "LektRama", MagiaRunWyglad952.BoxMesh(0.010f, 0.018f, 0.1485f, 1), wood)
                    .localPosition = new Vector3(z * 0.225f * 0.4f, -0.019f, 0f);
            var post = Group(go, "Lektorium");
            // hHigh is the height of the post's top, 35 mm below the desk. For example, with deskY
            // = 1.0 the shaft runs from 0.100 to 0.965, so it is 0.865 tall and centred at 0.5325.
            // This placement treats BoxMesh as centred on its origin.
            float hHigh = deskY - 0.035f;
            const float postSide = 0.225f;
            // The shaft starts at 0.100, on top of the feet, so it does not overlap the 0.055-tall
            // crossed feet and their plinth.
            PartM(post, "Slup", MagiaRunWyglad952.BoxMesh(postSide, hHigh - 0.100f, postSide, 1), wood)
                .localPosition = new Vector3(0f, 0.100f + (hHigh - 0.100f) * 0.5f, 0f);
            PartM(post, "Glowica", MagiaRunWyglad952.BoxMesh(0.40f, 0.05f, 0.28f, 1), wood)
                .localPosition = new Vector3(0f, hHigh - 0.005f, 0f);
            float bandSide = 0.255f;
            // The two rune bands sit 28% of the way up the shaft and 0.12 below its top. They are
            // 0.255 wide, slightly wider than the 0.225 post, so they read as collars.
            foreach (float bh in new[] { 0.100f + (hHigh - 0.100f) * 0.28f, hHigh - 0.12f })
                PartM(post, "SlupRuny", MagiaRunWyglad952.BoxMesh(bandSide, 0.07f, bandSide, 1), MagiaRunWyglad952.Band())
                    .localPosition = new Vector3(0f, bh, 0f);
            // Stopa ze słupkiem na podłodze
            PartM(post, "StopaX", MagiaRunWyglad952.BoxMesh(0.58f, 0.055f, 0.09f, 1), wood)
                .localPosition = new Vector3(0f, 0.0275f, 0f);
            PartM(post, "StopaZ", MagiaRunWyglad952.BoxMesh(0.09f, 0.055f, 0.48f, 1), wood)
                .localPosition = new Vector3(0f, 0.0275f, 0f);
            PartM(post, "StopaCokol", MagiaRunWyglad952.BoxMesh(0.16f, 0.050f, 0.16f, 2), MagiaRunWyglad952.Band())
                .localPosition = new Vector3(0f, 0.080f, 0f);
            // The light and the motes are under vis, so their heights in metres are divided by the
            // scale, just as the desk's is.
            float lightH = deskY + 0.22f;
            var light = vis.Find("GrimoireLight");
            if (light != null) light.localPosition = new Vector3(0.100f, lightH / scale, -0.040f);
            var motes = vis.Find("Motes");
            if (motes != null) motes.localPosition = new Vector3(0f, (deskY + 0.12f) / scale, 0f);
            var col = go.GetComponent<BoxCollider>();
            // The root collider is resized so it spans 0 to 1.4 m in height and covers the post
            // and the desk.
            if (col != null) { col.center = new Vector3(0f, 0.70f, 0f); col.size = new Vector3(1.4f, 1.4f, 1.1f); }
            Info("Grimoire: lektorium, blat " + (0.225f * scale).ToString("0.00") + "×" + (0.165f * scale).ToString("0.00")
                 + " m na " + deskY.ToString("0.00") + " m, słupek ×" + 3f.ToString("0") + " (ukryto " + off.ToString() + " części skrzyni)");
        }

        #endregion

        #region Kociołek: bez pałąków i łańcucha

        /// <summary>
        /// Runs with and without graphics. It destroys every Aoe component under Hearth, including
        /// those on inactive children, and adds the fire component only when it is not already
        /// present, so calling it twice does not add a second copy.
        /// </summary>
        private static void KociolekLogic(GameObject go)
        {
            var heart = go.transform.Find("Hearth");
            if (heart != null)
                foreach (var a in heart.GetComponentsInChildren<Aoe>(true))
                    if (a != null) UnityEngine.Object.DestroyImmediate(a);
            // The presence check is what keeps repeated calls from stacking fire components on the
            // same object.
            if (go.GetComponent<MagiaKociolekOgien954>() == null) go.AddComponent<MagiaKociolekOgien954>();
        }

        /// <summary>
        /// Hides the stand and the chain, shrinks the pot to 85%, sets the bottom of its bowl at y
        /// = 0.1, moves the fire to match, and then measures the pot again to add a rune band below
        /// the water line. The method stops quietly when the "new" child is missing or the bowl
        /// cannot be measured.
        /// </summary>
        private static void KociolekLook(GameObject go)
        {
            var root = go.transform;
            int off = HideStand(go);
            var cv = root.Find("new");
            if (cv == null) return;
            var inner = FindDeep(cv, "cauldron (1)") ?? cv;
            Bounds b;
            if (!MagiaFit951.Measure(inner, root, out b)) return;
            // Scaling cv by k about its own pivot puts the bowl's bottom at yNew + k×(b.min.y −
            // yOld). Setting that equal to 0.1 gives the yNew below. For example, with yOld = 0
            // and b.min.y = 0.3, yNew = 0.1 − 0.255 = −0.155, and the new bottom is −0.155 +
            // 0.85×0.3 = 0.1.
            const float k = 0.85f;
            float yOld = cv.localPosition.y;
            float yNew = 0.1f - k * (b.min.y - yOld);
            cv.localScale = cv.localScale * k;
            cv.localPosition = new Vector3(cv.localPosition.x, yNew, cv.localPosition.z);
            var fire = root.Find("HaveFire");
            // The fire is scaled by the same k. Its height is derived from cv's shift rather than
            // from its own old height; with yOld = 0 it sits at yNew.
            if (fire != null) { fire.localScale = fire.localScale * k; fire.localPosition = new Vector3(fire.localPosition.x, yNew - k * yOld, fire.localPosition.z); }
            // The older band child is removed so that only the new band added below remains.
            DropChild(go, "RuneBand");
            Bounds nb;
            // The bounds are measured a second time because the scale and the shift have just
            // changed where the bowl is.
            if (!MagiaFit951.Measure(inner, root, out nb)) return;
            var water = FindDeep(root, "Waterplane");
            // The water height comes from the Waterplane object when there is one. Otherwise it is
            // taken as 55% of the bowl's height.
            float yWater = water != null ? root.InverseTransformPoint(water.position).y : nb.min.y + nb.size.y * 0.55f;
            // A water plane within 10 cm of the bowl's bottom is treated as unusable, and the 55%
            // estimate replaces it.
            if (yWater < nb.min.y + 0.10f) yWater = nb.min.y + nb.size.y * 0.55f;
            // The smaller of the two horizontal extents gives the radius, so the band does not
            // stick out past the narrower side. At 96% of that radius the band sits just inside
            // the outline.
            float rIn = 0.5f * Mathf.Min(nb.size.x, nb.size.z);
            float rBand = rIn * 0.96f;
            const float H = 0.085f;
            // The band's centre is placed 55% of the way from the bottom to the water, and half
            // the 0.085 height is taken off for its base. For example, with the bottom at 0.1 and
            // the water at 0.6, yLow = 0.1 + 0.275 − 0.0425 = 0.3325.
            float yLow = nb.min.y + (yWater - nb.min.y) * 0.55f - H * 0.5f;
            var mesh = M(MagiaGeom954Rules.LatheMarked(MagiaRunWyglad952Rules.BandProfile(rBand, H, 0.014f), 48, null), "MR954_kociolek_opaska");
            PartM(root, "KociolekRuny", mesh, MagiaRunWyglad952.Band()).localPosition = new Vector3(nb.center.x, yLow, nb.center.z);
            string rpt;
            int cut = TrimAll(go, out rpt);
            Info("Kociołek: bez pałąków i łańcucha (ukryte renderery " + off.ToString() + ", docięte trójkąty " + cut.ToString() + "). "
                 + rpt + " Niżej o " + (b.min.y - 0.1f).ToString("0.00") + " m, opaska run r=" + rBand.ToString("0.00")
                 + " na " + yLow.ToString("0.00") + " m");
        }

        /// <summary>
        /// Uses case-insensitive substring tests on the name. The "MR95" prefix test alone is
        /// case-sensitive. A null or empty name returns false.
        /// </summary>
        private static bool CauldronKeep(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (n.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("kociolek", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("runeband", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("obrecz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("hearth", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Any object this mod builds with a name starting "MR95" counts as a part to keep.
            if (n.StartsWith("MR95", StringComparison.Ordinal)) return true;
            if (n.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("ember", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("vfx", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Pałąki
        private static bool CauldronStand(string n)
        {
            // Substring tests ignoring case. "wood" and "pole" are also matched, so any part whose
            // name contains those words counts as part of the stand.
            if (string.IsNullOrEmpty(n)) return false;
            if (n.IndexOf("chain", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("hook", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("tripod", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("stand", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("hanger", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("pole", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Everything CauldronStand matches also passes here, so testing both returns the same as
        /// testing this method alone.
        /// </summary>
        private static bool CauldronLine(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (n.IndexOf("chain", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("link", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.IndexOf("hook", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return CauldronStand(n);
        }

        /// <summary>
        /// Decides for each renderer, including inactive ones, whether to hide it. Particle
        /// renderers off the stand path stay. Mesh renderers inside the bowl stay unless a stand
        /// name appears. Keep-named paths stay unless a stand name appears or the renderer is a
        /// line or trail. Whatever remains is hidden when a stand name appears, when it is a line
        /// or trail, or whenever a bowl with a mesh renderer was found. Returns how many renderers
        /// were disabled.
        /// </summary>
        private static int HideStand(GameObject go)
        {
            int off = 0;
            // FindDeep needs the exact name, so the numbered object name is tried first and the
            // plain one only if that fails.
            var bowl = (FindDeep(go.transform, "cauldron (1)")
                ?? FindDeep(go.transform, "cauldron"));
            bool hasBowl = bowl != null && bowl.GetComponent<MeshRenderer>() != null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                bool isCord = r is LineRenderer || r is TrailRenderer;
                bool isPs = r is ParticleSystemRenderer;
                bool inCard = bowl != null && (r.transform == bowl || r.transform.IsChildOf(bowl));
                bool keepHits = false, standHits = false;
                // The walk goes from the renderer up to, but not including, the prefab root, so a
                // name anywhere in between counts. A name that matches both lists, such as
                // "cauldron_chain", marks both keep and stand, and stand wins in the checks below.
                for (var t = r.transform; t != null && t != go.transform; t = t.parent)
                {
                    if (CauldronKeep(t.name)) keepHits = true;
                    if (CauldronStand(t.name) || CauldronLine(t.name)) standHits = true;
                }
                if (CauldronKeep(r.gameObject.name)) keepHits = true;
                if (CauldronStand(r.gameObject.name) || CauldronLine(r.gameObject.name)) standHits = true;
                // A particle system stays unless it sits on a stand or chain path, so flames and
                // smoke keep running.
                bool isPsEmitter = isPs && !standHits;
                if (isPsEmitter) continue;
                if (inCard && !standHits && !isCord && r is MeshRenderer) continue;
                if (keepHits && !standHits && !isCord) continue;
                // This last test matters when no bowl was found: a renderer that matched nothing
                // is then left visible, instead of hidden by the bowl rule.
                if (!(standHits || isCord || hasBowl)) continue;
                r.enabled = false;
                off++;
            }
            return off;
        }

        /// <summary>
        /// Reports on every mesh filter and skinned mesh under the prefab: each one's LOD index and
        /// the count from CountMeshAbove. Filters named like keep parts without "cauldron" in their
        /// name, such as water or fire, are skipped. The report text comes back through the out
        /// parameter, and the return value is the sum of the cut counts.
        /// </summary>
        private static int TrimAll(GameObject go, out string report)
        {
            int n = 0;
            var top = new System.Text.StringBuilder("Renderery:");
            var seen = new System.Collections.Generic.HashSet<Mesh>();
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var r = mf.GetComponent<Renderer>();
                string nm = mf.gameObject.name ?? "";
                // A name containing "cauldron" passes even though it also matches the keep list,
                // so the pot itself stays in the report.
                if (CauldronKeep(nm) && nm.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                int lod = LodOf(mf.transform);
                int cut = TrimOne(mf, seen);
                n += cut;
                int hi = CountMeshAbove(mf.sharedMesh);
                top.Append(" ").Append(nm).Append(" LOD").Append(lod).Append(" powyżej+2cm=").Append(hi).Append(";");
            }
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk == null || sk.sharedMesh == null) continue;
                int hi = CountMeshAbove(sk.sharedMesh);
                top.Append(" ").Append(sk.gameObject.name).Append(" LOD").Append(LodOf(sk.transform))
                   .Append(" skóra powyżej+2cm=").Append(hi).Append(";");
            }
            report = top.ToString();
            return n;
        }

        /// <summary>
        /// Walks up from t. At each LODGroup it returns the index of the first LOD level that holds
        /// t or one of t's ancestors. Returns 0 when no group lists it, which is the same value as
        /// LOD0.
        /// </summary>
        private static int LodOf(Transform t)
        {
            int lod = 0;
            for (var a = t; a != null; a = a.parent)
            {
                var lg = a.GetComponent<LODGroup>();
                if (lg == null) continue;
                var ls = lg.GetLODs();
                for (int i = 0; i < ls.Length; i++)
                {
                    var rs = ls[i].renderers;
                    if (rs == null) continue;
                    for (int j = 0; j < rs.Length; j++)
                        if (rs[j] != null && (rs[j].transform == t || t.IsChildOf(rs[j].transform)))
                            return i;
                }
            }
            return lod;
        }

        private static int TrimOne(MeshFilter mf, HashSet<Mesh> seen)
        {
            if (!s_cut4127)
            {
                s_cut4127 = true;
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Kociolek 4127: ciecie wylaczone, caly garnek");
                }
                catch (Exception ex) { MagiaLog.Site("Kociolek4127", ex); }
            }
            return 0;
        }

        /// <summary>
        /// Returns −1 when the mesh is null, unreadable or fails to read. Otherwise it packs the
        /// vertices as x, y, z floats and returns the keep count from the cut helper; the yMin it
        /// also gives back is not used.
        /// </summary>
        private static int CountMeshAbove(Mesh src)
        {
            if (src == null || !src.isReadable) return -1;
            Vector3[] vs = null; int[] tris = null;
            try { vs = src.vertices; tris = src.triangles; }
            catch (Exception ex) { MagiaLog.Site("Wyglad954.KociolekLicznik", ex); return -1; }
            if (vs == null || tris == null) return -1;
            var flat = new float[vs.Length * 3];
            for (int i = 0; i < vs.Length; i++) { flat[i * 3] = vs[i].x; flat[i * 3 + 1] = vs[i].y; flat[i * 3 + 2] = vs[i].z; }
            float yMin; int keep;
            // The triangle indices are passed unchanged, so they still refer to vertex numbers;
            // each vertex i lives at flat[3i..3i+2].
            MagiaKociolekCut411.Keep(flat, tris, out yMin, out keep);
            return keep;
        }

        #endregion

        #region Płomienie świec

        /// <summary>
        /// Loads the candle prefab through Jotunn's PrefabManager and caches the first particle
        /// system that has no particle system in its parent chain. A failed lookup is not cached,
        /// so the next call tries again.
        /// </summary>
        private static GameObject FlameTemplate()
        {
            if (s_flameTpl != null) return s_flameTpl;
            GameObject candle = null;
            try { candle = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Candle_resin"); }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.FlameTemplate", ex); }
            if (candle == null) return null;
            foreach (var ps in candle.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                var p = ps.transform.parent;
                // GetComponentInParent also checks p itself, so any particle system on the parent
                // or above marks this one as nested, and it is skipped.
                if (p != null && p.GetComponentInParent<ParticleSystem>() != null) continue;
                s_flameTpl = ps.gameObject;
                break;
            }
            return s_flameTpl;
        }

        /// <summary>
        /// Returns true when no transform strictly between ps and root carries a particle system.
        /// Any system on root itself is not considered.
        /// </summary>
        private static bool TopLevelPs(ParticleSystem ps, Transform root)
        {
            for (var p = ps.transform.parent; p != null && p != root; p = p.parent)
                if (p.GetComponent<ParticleSystem>() != null) return false;
            return true;
        }

        /// <summary>
        /// With no Wick child, or no candle at all, the flame goes 0.1 above the candle's origin.
        /// </summary>
        internal static Vector3 WickTop(Transform candle)
        {
            var wick = candle != null ? candle.Find("Wick") : null;
            if (wick == null) return Vector3.up * 0.1f;
            // The top of the wick is its position plus 0.009 times its Y scale, less 2 mm. For
            // example, a scale of 1 puts the flame 7 mm above the wick's pivot.
            return wick.localPosition + (Vector3.up * (0.009f * wick.localScale.y + -0.002f));
        }

        /// <summary>
        /// Turns off the prefab's own top-level particle systems by disabling their renderers and
        /// emission, and remembers the first one's path. It then clones the candle flame onto each
        /// candle's wick, and moves every light not built by this mod to just above the first
        /// candle. The flames get their start size multiplied by size and their start speed by 0.6.
        /// </summary>
        internal static void FlameAtWicks(GameObject root, IList<Transform> candles, float size)
        {
            try
            {
                if (root == null || candles == null || candles.Count == 0 || NoGfx()) return;
                var tpl = FlameTemplate();
                Transform origin = null;
                // Nested systems are left alone; the first top-level one found becomes the origin
                // whose path each new flame carries.
                foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null || !TopLevelPs(ps, root.transform)) continue;
                    if (origin == null) origin = ps.transform;
                    foreach (var r in ps.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
                    var em = ps.emission; em.enabled = false;
                }
                // An empty path means the prefab had no particle system, and each new flame still
                // receives it.
                string path = origin != null ? PathOf(origin, root.transform) : "";
                if (tpl != null)
                {
                    foreach (var c in candles)
                    {
                        if (c == null) continue;
                        // Passing false keeps the clone's transform local to the candle, so the
                        // lines below set its offset, rotation and scale directly in candle space.
                        var go = UnityEngine.Object.Instantiate(tpl, c, false);
                        go.name = "MR954_Plomien";
                        go.transform.localPosition = WickTop(c);
                        go.transform.localRotation = Quaternion.identity;
                        go.transform.localScale = Vector3.one;
                        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var m = ps.main;
                            // These multipliers scale the values copied from the template, so size
                            // 0.5 halves the flame's start size and the speed is always cut to
                            // 60%.
                            m.startSizeMultiplier *= size;
                            m.startSpeedMultiplier *= 0.6f;
                            var em = ps.emission; em.enabled = true;
                        }
                        foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = true;
                        go.AddComponent<MagiaPlomien954>().GatePath = path;
                    }
                }
                // Lights are only moved when the first candle exists; the other candles affect
                // flame placement only.
                var c0 = candles[0];
                if (c0 != null)
                {
                    var fp = c0.TransformPoint(WickTop(c0));
                    foreach (var L in root.GetComponentsInChildren<Light>(true))
                    {
                        if (L == null) continue;
                        if ((L.gameObject.name ?? "").StartsWith("MR95", StringComparison.Ordinal)) continue;
                        L.transform.position = fp + Vector3.up * 0.03f;
                        L.color = new Color(1f, 0.72f, 0.35f);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.FlameAtWicks", ex); }
        }

        /// <summary>
        /// Builds the slash-separated path from just below root down to t. For example, root/A/B/t
        /// gives "A/B/t", and t == root gives "".
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var p = new List<string>();
            // Insert at index 0 puts the names in order from the top down while the loop walks
            // upwards.
            for (var cur = t; cur != null && cur != root; cur = cur.parent) p.Insert(0, cur.name);
            return string.Join("/", p.ToArray());
        }

        #endregion

        #region Naczynia

        /// <summary>
        /// Returns a lathe profile as flat (radius, height) pairs that start and end on the axis.
        /// The base radius is 26% of the height; for h = 0.1 it is 0.026, so kind 1 has a 0.0195
        /// body up to 0.068 and a neck of 0.0078.
        /// </summary>
        private static float[] Bottle(int kind, float h)
        {
            float rb = h * 0.26f;
            // kind % 3 gives 0, 1 or 2 for non-negative kinds. A negative kind gives a negative
            // remainder, which falls to the default shape.
            switch (kind % 3)
            {
                case 0: return MagiaRunWyglad952Rules.FlaskProfile(h);
                case 1: return new[] { 0f, 0f, rb * 0.75f, 0f, rb * 0.75f, h * 0.68f, rb * 0.30f, h * 0.80f, rb * 0.30f, h * 0.94f, rb * 0.38f, h, 0f, h };
                default: return new[] { 0f, 0f, rb, 0f, rb * 1.1f, h * 0.45f, rb, h * 0.72f, rb * 0.55f, h * 0.84f, rb * 0.55f, h * 0.95f, rb * 0.62f, h, 0f, h };
            }
        }

        /// <summary>
        /// The colour changes every second index. For example, i = 5 gives 2, so cols[2].
        /// </summary>
        private static Color Ceramic(int i)
        {
            var cols = new[]
            {
                new Color(0.55f, 0.36f, 0.22f),
                new Color(0.42f, 0.18f, 0.14f),
                new Color(0.68f, 0.58f, 0.40f),
                new Color(0.22f, 0.26f, 0.30f),
            };
            // The second modulo keeps the index in range for negative i. For example, i = −3 gives
            // −1, and (−1 % 4 + 4) % 4 = 3.
            return cols[((i / 2) % cols.Length + cols.Length) % cols.Length];
        }

        #endregion

        #region Półka przypraw

        /// <summary>
        /// Removes the stock "Pot_" children, measures the remaining shelf body, and builds a
        /// rune-band board on top with nine small flasks in a row. If the "new" child is missing or
        /// cannot be measured, the method stops right after the pots are removed.
        /// </summary>
        private static void Polka(GameObject go)
        {
            var root = go.transform;
            int old = 0;
            // The loop runs backwards because DestroyImmediate shifts the indices of the children
            // after the removed one.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var ch = root.GetChild(i);
                if (ch.name.StartsWith("Pot_", StringComparison.Ordinal))
                { UnityEngine.Object.DestroyImmediate(ch.gameObject); old++; }
            }
            var shelf = root.Find("new");
            // Bounds are taken in the prefab root's space, so centre and max feed straight into
            // localPosition under the group.
            if (shelf == null || !MagiaFit951.Measure(shelf, root, out var b)) return;
            var g = Group(go, "Polka");
            float w = b.size.x * 0.86f;
            // The depth follows the shelf but stays between 0.14 and 0.24, so a very thin or very
            // deep body still gets a usable board.
            float d = Mathf.Clamp(b.size.z * 0.9f, 0.14f, 0.24f);
            const int n = 9;
            PartM(g, "Deska", MagiaRunWyglad952.BoxMesh(w, 0.03f, d,
                    MagiaRunWyglad952Rules.RuneRepeats(w / 6.283f, 0.03f)), MagiaRunWyglad952.Band())
                .localPosition = new Vector3(b.center.x, b.max.y + 0.015f, b.center.z);
            float topY = b.max.y + 0.03f;
            for (int i = 0; i < n; i++)
            {
                float h = MagiaGeom954Rules.BottleH(i);
                // The flasks are spread evenly from −0.44w to +0.44w around the centre. For
                // example, i = 4 of 9 gives 0.88w × 4/8 − 0.44w = 0, which is the centre.
                float x = b.center.x - w * 0.44f + w * 0.88f * i / (n - 1);
                // (i×5) % 6 runs 0, 5, 4, 3, 2, 1, 0, 5, 4, so neighbours differ in colour. The z
                // offset of ±0.18 times the depth staggers the flasks front and back.
                PartM(g, "Flakon", MagiaRunWyglad952.Lathe(Bottle(i, h), 14, false, 1), GlassCol(Potions[(i * 5) % Potions.Length]))
                    .localPosition = new Vector3(x, topY, b.center.z + (i % 2 == 0 ? -0.18f : 0.18f) * d);
            }
            Info("Półka: " + old + " dzbany z gry usunięte, " + n + " małych flakonów w rzędzie (" + 0.075f.ToString("0.000") + "–" + 0.111f.ToString("0.000") + " m)");
        }

        #endregion

        #region Stojak na zioła

        /// <summary>
        /// Replaces the stock herb rack with a self-built frame 1.1 wide, 0.32 deep and 1.55 high.
        /// It has a plinth, four posts, three shelves with rune strips and back rails, 18 jars and
        /// flasks, a rune crown with two crystal finials, five hanging herb bunches and one box
        /// collider. Stock renderers and solid colliders stay on the object but are off.
        /// </summary>
        private static void Stojak(GameObject go)
        {
            HideVanilla(go);
            DropChild(go, "MR952_Runy");
            SolidCollidersOff(go);
            var g = Group(go, "Stojak");
            // These are the outer frame sizes. Every part below is placed from w, d and h, so
            // changing them moves the whole frame together.
            const float w = 1.1f, d = 0.32f, h = 1.55f;
            PartM(g, "Cokol", M(MagiaGeom954Rules.BoxPlinth(new[] { 0f, 0f, 0f, 0.055f, 0.012f, 0.07f, 0.018f, 0.08f }, w * 0.5f + 0.04f, d * 0.5f + 0.04f, null), "MR954_stojak_cokol"), MagiaRunWyglad952.Band());
            // The posts are inset by half their 0.05 thickness, so their outer faces line up with
            // the frame's edge.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    PartM(g, "Slup", MagiaRunWyglad952.BoxMesh(0.05f, h - 0.08f, 0.05f, 1), MagiaRunWyglad952.Graphite())
                        .localPosition = new Vector3(sx * (w * 0.5f - 0.025f), 0.08f + (h - 0.08f) * 0.5f, sz * (d * 0.5f - 0.025f));
            // k keeps counting across the shelves, from 0 to 17, so the jar and flask pattern
            // continues from one shelf to the next instead of starting over.
            var shelves = new[] { 0.4f, 0.8f, 1.2f };
            int k = 0;
            foreach (float y in shelves)
            {
                PartM(g, "Polka", MagiaRunWyglad952.BoxMesh(w - 0.02f, 0.025f, d, 1), MagiaRunWyglad952.Graphite())
                    .localPosition = new Vector3(0f, y, 0f);
                PartM(g, "PolkaRuny", MagiaRunWyglad952.BoxMesh(w - 0.1f, 0.035f, 0.008f, MagiaRunWyglad952Rules.RuneRepeats((w - 0.1f) / 6.283f, 0.035f)), MagiaRunWyglad952.Band())
                    .localPosition = new Vector3(0f, y - 0.004f, d * 0.5f + 0.004f);
                PartM(g, "Listwa", MagiaRunWyglad952.BoxMesh(w - 0.06f, 0.05f, 0.02f, 1), MagiaRunWyglad952.Graphite())
                    .localPosition = new Vector3(0f, y + 0.2f, -d * 0.5f + 0.012f);
                for (int i = 0; i < 6; i++, k++)
                {
                    float x = -w * 0.4f + w * 0.8f * i / 5f;
                    // Only every fourth item steps forward to 0.03; the others sit back at −0.02,
                    // which breaks up the row.
                    float z = k % 4 == 0 ? 0.03f : -0.02f;
                    Transform t;
                    // Even k gives a ceramic jar with a gold lid, and odd k gives a glass flask.
                    // For example, k = 4 is a jar of height 0.1 + 0.025×1 = 0.125, and its lid
                    // sits 0.125 above the shelf top.
                    if (k % 2 == 0)
                    {
                        // The jar height cycles through 0.100, 0.125 and 0.150 with k % 3.
                        float jh = 0.1f + 0.025f * (k % 3);
                        t = PartM(g, "Sloj", MagiaRunWyglad952.Lathe(new[] { 0f, 0f, 0.04f, 0f, 0.046f, jh * 0.55f, 0.04f, jh * 0.82f, 0.03f, jh * 0.86f, 0.03f, jh, 0f, jh }, 14, false, 1), Lit(Ceramic(k), 0.05f, 0.35f));
                        PartM(g, "Wieczko", MagiaRunWyglad952.Lathe(new[] { 0f, 0f, 0.034f, 0f, 0.034f, 0.014f, 0.012f, 0.024f, 0f, 0.026f }, 12, false, 1), MagiaRunWyglad952.Gold())
                            .localPosition = new Vector3(x, y + 0.0125f + jh, z);
                    }
                    else
                    {
                        // Odd k means k % 2 is 1, so every flask is 0.14 tall, and k % 6 picks
                        // only the palette entries 1, 3 and 5.
                        t = PartM(g, "Flakon", MagiaRunWyglad952.Lathe(Bottle(k, 0.12f + 0.02f * (k % 2)), 14, false, 1), GlassCol(Potions[k % Potions.Length]));
                    }
                    // 0.0125 is half the shelf's 0.025 thickness, so each item stands on the
                    // shelf's top face.
                    t.localPosition = new Vector3(x, y + 0.0125f, z);
                }
            }
            PartM(g, "Korona", MagiaRunWyglad952.BoxMesh(w + 0.1f, 0.09f, d + 0.06f, MagiaRunWyglad952Rules.RuneRepeats((w + 0.1f) / 6.283f, 0.09f)), MagiaRunWyglad952.Band())
                .localPosition = new Vector3(0f, h + 0.045f, 0f);
            foreach (float sx in new[] { -1f, 1f })
                PartM(g, "Zwien", MagiaRunWyglad952.Lathe(MagiaRunWyglad952Rules.CrystalProfile(0.026f, 0.08f), 6, true, 1), MagiaRunWyglad952.Gold())
                    .localPosition = new Vector3(sx * (w * 0.5f + 0.02f), h + 0.09f, 0f);
            var herbs = new[]
            {
                new Color(0.32f, 0.40f, 0.17f), new Color(0.46f, 0.34f, 0.62f), new Color(0.42f, 0.31f, 0.17f),
                new Color(0.26f, 0.36f, 0.20f), new Color(0.60f, 0.52f, 0.22f),
            };
            // Each string is 0.08 tall and centred at h − 0.04, so it spans h − 0.08 to h. The
            // bunch profile rises 0.17, so starting from h − 0.25 it meets the string's bottom.
            for (int i = 0; i < 5; i++)
            {
                float x = -w * 0.36f + w * 0.72f * i / 4f;
                PartM(g, "Sznurek", MagiaRunWyglad952.BoxMesh(0.004f, 0.08f, 0.004f, 1), Dark())
                    .localPosition = new Vector3(x, h - 0.04f, d * 0.5f - 0.03f);
                PartM(g, "Ziola", MagiaRunWyglad952.Lathe(new[] { 0f, 0f, 0.048f, 0f, 0.036f, 0.07f, 0.016f, 0.15f, 0.014f, 0.17f, 0f, 0.17f }, 9, false, 1), Lit(herbs[i], 0f, 0.1f))
                    .localPosition = new Vector3(x, h - 0.08f - 0.17f, d * 0.5f - 0.03f);
            }
            // The collider runs from 0 to h + 0.09, the crown's top, and is 0.12 wider and 0.08
            // deeper than the frame so the crown fits inside it.
            AddBox(go, new Vector3(0f, (h + 0.09f) * 0.5f, 0f), new Vector3(w + 0.12f, h + 0.09f, d + 0.08f));
            Info("Stojak na przyprawy: własna rama " + w.ToString("0.00") + "×" + h.ToString("0.00") + " m, 3 półki, 18 słojów i flakonów, 5 pęczków ziół");
        }

        #endregion

        #region Moździerz z kryształem

        /// <summary>
        /// Replaces the mortar with a rune plinth 0.065 tall and 0.25 in radius, a stone bowl with
        /// a rune band, a powder disc, a tilted pestle with a gold ring, three crystal shards and
        /// one box collider 0.5 wide. Stock renderers and solid colliders are switched off first.
        /// </summary>
        private static void Mozdzierz(GameObject go)
        {
            HideVanilla(go);
            DropChild(go, "MR952_Runy");
            SolidCollidersOff(go);
            var g = Group(go, "Mozdzierz");
            // The plinth profile tops out at 0.065, which is why top is 0.065 and every bowl part
            // is placed from it.
            PartM(g, "Cokol", M(MagiaGeom954Rules.LatheMarked(new[] { 0f, 0f, 0.25f, 0f, 0.25f, 0.05f, 0.235f, 0.065f, 0f, 0.065f }, 40, new[] { false, true, false, false }), "MR954_mozdzierz_cokol"), MagiaRunWyglad952.Band());
            float top = 0.065f;
            // The profile climbs to the rim at 0.190 and then turns inwards and down, forming the
            // inner wall that reaches the axis at 0.075. That inner floor is what the powder rests
            // on.
            PartM(g, "Misa", MagiaRunWyglad952.Lathe(new[] { 0f, 0f, 0.100f, 0f, 0.135f, 0.030f, 0.150f, 0.100f, 0.155f, 0.165f, 0.148f, 0.190f, 0.125f, 0.190f, 0.110f, 0.130f, 0.070f, 0.085f, 0f, 0.075f }, 32, false, 1), Stone())
                .localPosition = new Vector3(0f, top, 0f);
            PartM(g, "MisaRuny", M(MagiaGeom954Rules.LatheMarked(MagiaRunWyglad952Rules.BandProfile(0.151f, 0.050f, 0.008f), 40, null), "MR954_mozdzierz_opaska"), MagiaRunWyglad952.Band())
                .localPosition = new Vector3(0f, top + 0.095f, 0f);
            // The powder at top + 0.082 sits just above the inner floor at 0.075, and its 0.085
            // radius stays within the inner wall at that height.
            PartM(g, "Proszek", M(MagiaGeom954Rules.Disc(0.085f, 0.004f, 24), "MR954_proszek"), GlassCol(new Color(0.6f, 0.35f, 0.95f)))
                .localPosition = new Vector3(0f, top + 0.082f, 0f);
            var pestle = PartM(g, "Tluczek", MagiaRunWyglad952.Lathe(new[] { 0f, 0f, 0.030f, 0.005f, 0.034f, 0.030f, 0.026f, 0.070f, 0.017f, 0.200f, 0.021f, 0.235f, 0.012f, 0.250f, 0f, 0.252f }, 16, false, 1), MagiaRunWyglad952.Graphite());
            pestle.localPosition = new Vector3(0.020f, top + 0.08f, 0f);
            // The pestle leans −28° about Z. Its base is shifted 0.02 along x, so the handle rises
            // across the bowl.
            pestle.localRotation = Quaternion.Euler(0f, 0f, -28f);
            var pr = PartM(g, "TluczekPierscien", MagiaRunWyglad952.Lathe(MagiaRunWyglad952Rules.BandProfile(0.018f, 0.012f, 0.004f), 16, false, 1), MagiaRunWyglad952.Gold());
            // The ring is parented to the pestle, so its 0.18 offset runs along the tilted handle
            // and the ring leans with it.
            pr.SetParent(pestle, false);
            pr.localPosition = new Vector3(0f, 0.180f, 0f);
            // The shards sit at 2.2, 2.75 and 3.3 radians on a circle of radius 0.205, near the
            // plinth's 0.25 edge. They grow with i in both radius and height, and each gets a
            // different tilt.
            for (int i = 0; i < 3; i++)
            {
                float a = 2.2f + i * 0.55f;
                var sh = PartM(g, "Okruch", MagiaRunWyglad952.Facet(MagiaRunWyglad952Rules.CrystalProfile(0.016f + 0.004f * i, 0.05f + 0.02f * i), 6), MagiaRunWyglad952.Glass());
                sh.localPosition = new Vector3(Mathf.Cos(a) * 0.205f, top - 0.002f, Mathf.Sin(a) * 0.205f);
                sh.localRotation = Quaternion.Euler(10f * i - 8f, 40f * i, 12f);
            }
            // The box is centred at 0.13 and 0.26 tall, covering the mortar from the floor to just
            // above the pestle tip.
            AddBox(go, new Vector3(0f, 0.13f, 0f), new Vector3(0.50f, 0.26f, 0.50f));
            Info("Moździerz: własna misa z tłuczkiem na cokole z runami (Ø0,50 m)");
        }

        #endregion

        #region Sztandar

        /// <summary>
        /// Retextures every cloth renderer with a rune banner whose placement is fitted to the
        /// mesh. Normal, metallic and occlusion maps are removed, and the tint is set to white.
        /// Particle renderers and non-cloth parts are left as they are. n counts the materials
        /// changed, and how collects the fitting notes for the log line.
        /// </summary>
        private static void Sztandar(GameObject go)
        {
            int n = 0; string how = "";
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer) continue;   // animowany ogień
                // The test is whether the renderer is skinned, or whether its name or a material
                // name contains "banner"; see IsCloth.
                if (!IsCloth(r)) continue;
                var smr = r as SkinnedMeshRenderer;
                var mesh = smr != null ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                Vector4 st;
                var tex = ClothTex(mesh, out st, ref how);
                // Renderer.materials hands back per-renderer copies, so these edits do not touch
                // the shared materials used by other objects.
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mm = mats[i];
                    if (mm == null) continue;
                    if (mm.HasProperty("_MainTex"))
                    {
                        mm.SetTexture("_MainTex", tex);
                        mm.SetTextureScale("_MainTex", new Vector2(st.x, st.y));
                        mm.SetTextureOffset("_MainTex", new Vector2(st.z, st.w));
                    }

                    // These maps are laid out for the stock UVs and would not line up with the new
                    // pattern, so they are removed.
                    foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap" })
                        if (mm.HasProperty(prop)) mm.SetTexture(prop, null);
                    mm.DisableKeyword("_NORMALMAP");
                    if (mm.HasProperty("_Color")) mm.SetColor("_Color", Color.white);
                    n++;
                }
                // The edited array has to be assigned back for the renderer to use the changed
                // copies.
                r.materials = mats;
            }
            Info("Sztandar: płótno z runami futharku (" + n + " materiałów" + how + ")");
        }

        /// <summary>
        /// Maps the rune grid onto the cloth in its physical layout rather than its UV layout.
        /// Horizontal position and height are fitted as affine functions of the normalized UVs, and
        /// the texture is baked so each texel shows the grid cell at its fitted position. If the
        /// mesh is unreadable, the fit fails or an exception occurs, it falls back to BannerTex
        /// with the identity transform in st.
        /// </summary>
        private static Texture2D ClothTex(Mesh mesh, out Vector4 st, ref string how)
        {
            st = new Vector4(1f, 1f, 0f, 0f);
            try
            {
                if (mesh == null || !mesh.isReadable)
                {
                    how += ", UV prosto (siatka nieczytelna)";
                    return BannerTex();
                }
                var vs = mesh.vertices;
                var uv = mesh.uv;
                // At least four vertices are needed, and every vertex must have a UV, for the
                // bounds and the fit to mean anything.
                if (vs == null || uv == null || uv.Length != vs.Length || vs.Length < 4)
                {
                    how += ", UV prosto";
                    return BannerTex();
                }
                float z0 = float.MaxValue, z1 = float.MinValue;
                float x0 = float.MaxValue, x1 = float.MinValue;
                float y0 = float.MaxValue, y1 = float.MinValue;
                float u0 = float.MaxValue, u1 = float.MinValue;
                float v0 = float.MaxValue, v1 = float.MinValue;
                for (int i = 0; i < vs.Length; i++)
                {
                    x0 = Mathf.Min(x0, vs[i].x); x1 = Mathf.Max(x1, vs[i].x);
                    z0 = Mathf.Min(z0, vs[i].z); z1 = Mathf.Max(z1, vs[i].z);
                    y0 = Mathf.Min(y0, vs[i].y); y1 = Mathf.Max(y1, vs[i].y);
                    u0 = Mathf.Min(u0, uv[i].x); u1 = Mathf.Max(u1, uv[i].x);
                    v0 = Mathf.Min(v0, uv[i].y); v1 = Mathf.Max(v1, uv[i].y);
                }
                // Whichever of X and Z spans more is taken as the cloth's width axis. That axis's
                // bounds are copied into x0 and x1, so the code below treats both cases the same
                // way.
                bool alongZ = z1 - z0 > x1 - x0;
                if (alongZ) { x0 = z0; x1 = z1; }
                float xc = 0.5f * (x0 + x1);
                // Mirrored UVs show one half of the texture on both halves of the cloth, so s is
                // then measured as the distance from the centre instead of the distance from the
                // left edge.
                bool mirrored = MirroredU(vs, uv, alongZ, xc);
                // The 0.0001 floor avoids dividing by zero when all the UVs share one coordinate.
                float du = Mathf.Max(0.0001f, u1 - u0);
                float dv = Mathf.Max(0.0001f, v1 - v0);
                var us = new float[vs.Length];
                var vn = new float[vs.Length];
                var ss = new float[vs.Length];
                var ts = new float[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    // Dividing by the range puts u and v into 0..1 across the mesh. These are the
                    // inputs for the fit.
                    us[i] = (uv[i].x - u0) / du;
                    vn[i] = (uv[i].y - v0) / dv;
                    float along = alongZ ? vs[i].z : vs[i].x;
                    // Mirrored, s is 0 at the centre line and 1 at either edge. Otherwise s runs
                    // from 0 at one edge to 1 at the other.
                    ss[i] = mirrored
                        ? Mathf.Abs(along - xc) / Mathf.Max(0.0001f, 0.5f * (x1 - x0))
                        : (along - x0) / Mathf.Max(0.0001f, x1 - x0);
                    // t is height normalized to 0 at the lowest vertex and 1 at the highest.
                    ts[i] = (vs[i].y - y0) / Mathf.Max(0.0001f, y1 - y0);
                }
                if (s_clothDbg)
                {
                    var sb = new System.Text.StringBuilder("0.40.954 płótno próbki:");
                    for (int i = 0; i < vs.Length; i += Math.Max(1, vs.Length / 24))
                        sb.Append(" [" + vs[i].x.ToString("0.00") + "," + vs[i].y.ToString("0.00") + "," + vs[i].z.ToString("0.00")
                                  + "|" + uv[i].x.ToString("0.000") + "," + uv[i].y.ToString("0.000") + "]");
                    Info(sb.ToString());
                }
                // Each fit returns three coefficients, so s is about a·u + b·v + c and t likewise.
                // A null from either fit means the UVs could not be fitted.
                var fs = MagiaGeom954Rules.FitAffine(us, vn, ss);
                var ft = MagiaGeom954Rules.FitAffine(us, vn, ts);
                if (fs == null || ft == null)
                {
                    how += ", UV prosto (brak dopasowania)";
                    return BannerTex();
                }
                // This remaps the mesh's UV range to 0..1. For example, u0 = 0.2 and u1 = 0.7 give
                // a scale of 2 and an offset of −0.4, so 0.2 maps to 0 and 0.7 maps to 1.
                st = new Vector4(1f / du, 1f / dv, -u0 / du, -v0 / dv);
                how += ", UV " + u0.ToString("0.00") + ".." + u1.ToString("0.00") + " × " + v0.ToString("0.00") + ".." + v1.ToString("0.00")
                       + (mirrored ? ", lustro" : "") + ", x " + (alongZ ? "Z" : "X") + " " + x0.ToString("0.00") + ".." + x1.ToString("0.00")
                       + " y " + y0.ToString("0.00") + ".." + y1.ToString("0.00") + ", n=" + vs.Length.ToString()
                       + ", s=" + fs[0].ToString("0.00") + "u+" + fs[1].ToString("0.00") + "v+" + fs[2].ToString("0.00")
                       + ", t=" + ft[0].ToString("0.00") + "u+" + ft[1].ToString("0.00") + "v";
                // This return comes after st and the notes are filled in, so each mesh keeps its
                // own UV mapping even when the texture itself is reused.
                if (s_clothTex != null) return s_clothTex;
                const int w = 512, h = 512, gw = 256, gh = 512;
                var px = new Color32[w * h];
                var bg = new Color(0.30f, 0.15f, 0.44f);
                var gold = MagiaRunWyglad952.C(MagiaRunWyglad952Rules.Gold, 1f);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float fu = (x + 0.5f) / w;
                        float fv = (y + 0.5f) / h;
                        float s = fs[0] * fu + fs[1] * fv + fs[2];
                        // When mirrored, s runs from 0 at the centre to 1 at the edge, and this
                        // maps it onto 0.5..1. For example, s = 0 lands on grid column 128 of 256,
                        // so each half shows the pattern's right half.
                        if (mirrored) s = 0.5f + 0.5f * s;
                        float t = ft[0] * fu + ft[1] * fv + ft[2];
                        // The clamps keep the sampled cell inside the 256×512 grid that BannerGold
                        // works on, even where the fit extrapolates past 0..1.
                        int gx = Mathf.Clamp((int)(s * gw), 0, gw - 1);
                        int gy = Mathf.Clamp((int)(t * gh), 0, gh - 1);
                        // This gives a checker of 2×2-pixel cells at 0.92 and 1.0 brightness. For
                        // example, x = 2, y = 0 gives (1+0)&1 = 1, or 1.0, and x = 0, y = 0 gives
                        // 0.92.
                        float weave = 0.92f + 0.08f * (((x >> 1) + (y >> 1)) & 1);
                        var col = bg * (MagiaRunWyglad952Rules.Noise(x, y) * 0.5f + 0.5f) * weave;
                        if (MagiaGeom954Rules.BannerGold(gx, gy))
                            col = gold * (0.9f + 0.1f * MagiaRunWyglad952Rules.Noise(x * 3, y * 7));
                        px[y * w + x] = new Color(col.r, col.g, col.b, 1f);
                    }
                s_clothTex = MagiaRunWyglad952.Tex(px, w, h, "MR954_sztandar_uv");
                return s_clothTex;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.ClothTex", ex); return BannerTex(); }
        }

        /// <summary>
        /// For each vertex at least 0.05 from the centre, it finds the first vertex mirrored across
        /// the centre within 0.01 on the width axis and 0.01 in height, and counts a pair. The pair
        /// counts as "same" if their UVs are within 0.005. For example, 10 pairs with 6 the same
        /// return true, because 12 &gt; 10. The search compares every vertex with every other.
        /// </summary>
        private static bool MirroredU(Vector3[] vs, Vector2[] uv, bool alongZ, float xc)
        {
            int same = 0, pairs = 0;
            for (int i = 0; i < vs.Length; i++)
            {
                float di = (alongZ ? vs[i].z : vs[i].x) - xc;
                // Vertices near the centre line mirror onto themselves, so they are skipped;
                // otherwise they would count as matching pairs.
                if (Mathf.Abs(di) < 0.05f) continue;
                for (int j = 0; j < vs.Length; j++)
                {
                    float dj = (alongZ ? vs[j].z : vs[j].x) - xc;
                    // Because of the break below, only the first mirrored partner counts, so each
                    // vertex adds at most one pair.
                    if (Mathf.Abs(di + dj) < 0.01f && Mathf.Abs(vs[i].y - vs[j].y) < 0.01f)
                    {
                        pairs++;
                        if (Vector2.Distance(uv[i], uv[j]) < 0.005f) same++;
                        break;
                    }
                }
            }
            // More than four pairs are required, so a small or centred mesh is not judged mirrored
            // on thin evidence.
            return pairs > 4 && same * 2 > pairs;
        }

        /// <summary>
        /// Skinned renderers count as cloth without further checks. Names starting with "MR9" or
        /// containing "beam" are excluded next, and then a "banner" match in the object name or in
        /// any shared material name decides.
        /// </summary>
        private static bool IsCloth(Renderer r)
        {
            if (r is SkinnedMeshRenderer) return true;
            string nm = r.gameObject.name ?? "";
            if (nm.StartsWith("MR9", StringComparison.Ordinal) || nm.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (nm.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                if ((m.name ?? "").IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// This is the same pattern and weave as the fitted texture, but it indexes the 256×512
        /// grid directly by pixel, so it only looks right on cloth whose UVs already follow the
        /// grid.
        /// </summary>
        private static Texture2D BannerTex()
        {
            if (s_bannerTex != null) return s_bannerTex;
            int w = 256, h = 512;
            var px = new Color32[w * h];
            var bg = new Color(0.30f, 0.15f, 0.44f);
            var gold = MagiaRunWyglad952.C(MagiaRunWyglad952Rules.Gold, 1f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float weave = 0.92f + 0.08f * (((x >> 1) + (y >> 1)) & 1);
                    var col = bg * (MagiaRunWyglad952Rules.Noise(x, y) * 0.5f + 0.5f) * weave;
                    if (MagiaGeom954Rules.BannerGold(x, y))
                        col = gold * (0.9f + 0.1f * MagiaRunWyglad952Rules.Noise(x * 3, y * 7));
                    px[y * w + x] = new Color(col.r, col.g, col.b, 1f);
                }
            s_bannerTex = MagiaRunWyglad952.Tex(px, w, h, "MR954_sztandar");
            return s_bannerTex;
        }

        #endregion

        #region Dywan kręgu

        /// <summary>
        /// Hides the stock rug and disables its solid colliders, then lays a disc 1.3 in radius,
        /// 0.012 thick and with 64 segments, 2 mm above the floor. The disc gets a convex mesh
        /// collider built from the same mesh, and the log reports the 2.6 m diameter.
        /// </summary>
        private static void KragDywan(GameObject go)
        {
            HideVanilla(go);
            SolidCollidersOff(go);
            var mesh = M(MagiaGeom954Rules.Disc(1.3f, 0.012f, 64), "MR954_dywan_krag");
            var rug = PartM(go.transform, "DywanKrag", mesh, RugMat());
            // The 2 mm lift keeps the disc above the floor surface, so the two do not flicker
            // against each other.
            rug.localPosition = new Vector3(0f, 0.002f, 0f);
            var mc = rug.gameObject.AddComponent<MeshCollider>();
            mc.sharedMesh = mesh;
            mc.convex = true;
            Info("Krąg z run: okrągły dywan Ø" + 2.6f.ToString("0.00") + " m");
        }

        /// <summary>
        /// Builds a 512×512 rug texture from RugPixel: kind 2 is gold and glows through the
        /// emission mask, kind 1 is a noisy lighter purple, and anything else is the noisy dark
        /// background. Unlike the band materials, this one does not go through Calm.
        /// </summary>
        private static Material RugMat()
        {
            if (s_rug != null) return s_rug;
            int n = 512;
            var px = new Color32[n * n];
            var em = new Color32[n * n];
            var bg = new Color(0.17f, 0.11f, 0.23f);
            var gold = MagiaRunWyglad952.C(MagiaRunWyglad952Rules.Gold, 1f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // RugPixel receives n, so the pattern scales with the texture size rather than
                    // assuming 512.
                    int kind = MagiaGeom954Rules.RugPixel(x, y, n);
                    Color col;
                    if (kind == 2) col = gold * (0.9f + 0.1f * MagiaRunWyglad952Rules.Noise(x, y));
                    else if (kind == 1) col = new Color(0.36f, 0.22f, 0.46f) * MagiaRunWyglad952Rules.Noise(x * 2, y * 2);
                    else col = bg * (0.85f + 0.15f * MagiaRunWyglad952Rules.Noise(x * 3, y * 3));
                    px[y * n + x] = new Color(col.r, col.g, col.b, 1f);
                    // Only the gold pixels are white in the emission mask, so only they glow in
                    // the GoldEmission colour.
                    em[y * n + x] = kind == 2 ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
                }
            // The result is cached, so every rug shares one material and one pair of textures.
            s_rug = MagiaRunWyglad952.Textured(
                MagiaRunWyglad952.Tex(px, n, n, "MR954_dywan"),
                MagiaRunWyglad952.Tex(em, n, n, "MR954_dywan_em"),
                MagiaRunWyglad952.C(MagiaRunWyglad952Rules.GoldEmission, 1f), "dywan954");
            return s_rug;
        }

        #endregion

        #region Kryształ

        /// <summary>
        /// Removes the crystal's snap points and disables its solid colliders, then adds a 12 mm
        /// sphere collider at the origin as its foot. If KrysztalVis can be measured, the visual is
        /// lowered by 18 mm and a non-convex box collider matching the lowered bounds is added.
        /// Exceptions are logged, and the changes made so far stay.
        /// </summary>
        internal static void Krysztal(GameObject go)
        {
            try
            {
                if (go == null) return;
                var root = go.transform;
                // The loop runs backwards because DestroyImmediate shifts the indices of the
                // children after the removed one.
                for (int i = root.childCount - 1; i >= 0; i--)
                {
                    var ch = root.GetChild(i);
                    if (ch.name.StartsWith("$hud_snappoint", StringComparison.Ordinal))
                        UnityEngine.Object.DestroyImmediate(ch.gameObject);
                }
                SolidCollidersOff(go);
                var foot = new GameObject("MR954_Stopa") { layer = go.layer };
                foot.transform.SetParent(root, false);
                // The tiny sphere at the origin gives a contact point at the base, since the solid
                // colliders are now off.
                var sphere = foot.AddComponent<SphereCollider>();
                sphere.radius = 0.012f;
                sphere.center = Vector3.zero;
                var vis = root.Find("KrysztalVis");
                Bounds b;
                if (vis != null && MagiaFit951.Measure(vis, vis, out b))
                {
                    // Dividing by vis's Y scale makes the drop 0.018 in root space. For example, a
                    // scale of 2 moves the children 0.009 in local units. The 0.01 floor avoids
                    // dividing by zero.
                    float sy = Mathf.Max(0.01f, vis.localScale.y);
                    // Only vis's direct children move. The bounds centre is shifted by the same
                    // amount just below, so the collider matches the lowered visual.
                    foreach (Transform ch in vis)
                        ch.localPosition += Vector3.down * (0.018f / sy);
                    b.center += Vector3.down * (0.018f / sy);
                    var body = new GameObject("MR954_Bryla") { layer = go.layer };
                    body.transform.SetParent(vis, false);
                    body.transform.localPosition = b.center;
                    var mc = body.AddComponent<MeshCollider>();
                    // Each side is at least 0.02, so a flat or tiny visual still gets a collider
                    // with real volume. The box is centred on the measured bounds in vis space.
                    mc.sharedMesh = MagiaRunWyglad952.BoxMesh(Mathf.Max(0.02f, b.size.x), Mathf.Max(0.02f, b.size.y), Mathf.Max(0.02f, b.size.z), 1);
                    mc.convex = false;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaWyglad954.Krysztal", ex); }
        }

        #endregion
    }
}
