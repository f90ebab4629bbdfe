/*
 * Builds and animates a translucent curved boundary wall in Unity. It is made of a vertex-faded
 * sheet, a softer offset copy, an optional additive rim, a thin ground strip, a large rune glyph
 * quad and a point light, all under one Root object. Create builds the objects and materials once.
 * Layout is then called with a ground point, yaw and size: it rebuilds the arc meshes only when
 * the size changes, places every part, sets the alphas and advances the contact glyphs.
 * PlayContact opens a short flash window that Layout reads and spawns rising glyphs, which move
 * only while Layout keeps being called. Destroy tears everything down, and WallSmoke self-tests
 * the fade curves on a throwaway wall.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RuneOfThurisaz
{
    internal sealed class ThurisazWallFx
    {
        /// <summary>
        /// Owner of every child object of this wall; it is null after Destroy, and if no
        /// transparent shader was found in Build it exists with no children.
        /// </summary>
        internal GameObject Root { get; private set; }

        private Transform _sheet;
        private Transform _sheetSoft;
        private Transform _groundGlow;
        private Transform _rim;
        private Material _rimMat;
        private Transform _bigGlyph;
        private Light _softLight;
        private Material _sheetMat;
        private Material _sheetSoftMat;
        private Material _glowMat;
        private Material _glyphMat;
        /// <summary>
        /// Sheet alpha before any multiplier; Build overwrites it with MinSheetAlpha and ApplyAlpha
        /// scales from it.
        /// </summary>
        private float _baseAlpha = 0.12f;
        private bool _preview;
        /// <summary>
        /// Time.time at which the contact flash ends; Layout derives a 0..1 flash strength from the
        /// time left.
        /// </summary>
        private float _flashUntil;

        /// <summary>
        /// Last yaw passed to Layout; SpawnGlyph uses it to spread contact glyphs sideways along
        /// the wall.
        /// </summary>
        private float _layoutYaw;
        private Vector3 _layoutGround;

        internal const float MinSheetAlpha = 0.04f;
        internal const float EmptySheetAlpha = 0.03f;

        /// <summary>Ostatni załadowany shader (do logów / snapshotu).</summary>
        internal static string ShaderName;

        /// <summary>
        /// Static, so the appearance summary is logged once per process and not once per wall.
        /// </summary>
        private static bool s_logged;

        private float _layoutWidth = 2f;
        private float _layoutH = 2.6f;
        private Mesh _arcSheetMesh;
        private Mesh _arcGlowMesh;
        private Mesh _arcRimMesh;
        /// <summary>
        /// The -1 sentinels never match a real size, so the first RebuildArcMeshes call always
        /// builds the meshes.
        /// </summary>
        private float _meshW = -1f;
        private float _meshH = -1f;
        /// <summary>
        /// Vertical segments of the sheet and rim meshes, giving WallRows + 1 = 9 vertex rows per
        /// column.
        /// </summary>
        internal const int WallRows = 8;
        /// <summary>
        /// Scale applied to rim vertex alpha, so the rim byte alpha peaks at round(1 * 0.1 * 255) =
        /// 26; WallSmoke also uses it as the lowest allowed fade.
        /// </summary>
        internal const float RimVertexAlpha = 0.1f;

        /// <summary>@param parent Parent transform or null for DontDestroyOnLoad root.</summary>
        internal static ThurisazWallFx Create(Transform parent, bool preview, string name)
        {
            // _preview must be set before Build, because Build reads it for the light intensity
            // and the alpha getters.
            var fx = new ThurisazWallFx { _preview = preview };
            fx.Build(parent, name);
            return fx;
        }

        private void Build(Transform parent, string name)
        {
            // With no parent the root is marked DontDestroyOnLoad, so it survives scene loads
            // until Destroy is called.
            Root = new GameObject(name);
            if (parent != null)
                Root.transform.SetParent(parent, false);
            else
                Object.DontDestroyOnLoad(Root);

            // The shared transparent-shader lookup is tried first, and WallShader's fixed list is
            // the fallback; the name found is kept in the static ShaderName.
            Shader sh = MagiaRuniczna.FxUtil.FindTransparentShader(out string shName);
            if (sh == null) sh = WallShader(out shName);
            ShaderName = shName;
            // Without a shader the method stops here, leaving Root empty; Alive and HasMaterials
            // then report false and Layout only moves nothing.
            if (sh == null)
            {
                RuneOfThurisazPlugin.Log?.LogWarning("Thurisaz: brak przezroczystego shadera – granica niewidoczna");
                return;
            }

            _sheetMat = NewMat(sh, "RoT_Sheet");
            _sheetSoftMat = NewMat(sh, "RoT_SheetSoft");
            _glowMat = NewMat(sh, "RoT_Glow");
            _glyphMat = NewMat(sh, "RoT_WallGlyph");
            // The glyph texture is assigned only when the shader exposes _MainTex; otherwise the
            // glyph quad shows as a tinted rectangle.
            if (_glyphMat.HasProperty("_MainTex"))
                _glyphMat.mainTexture = RuneVisual.GlyphTexture();

            // Sheet base alpha is 0.04; the soft sheet starts at 35% of it, 0.014.
            _baseAlpha = _preview ? MinSheetAlpha : MinSheetAlpha;
            Color sheetColor = new Color(0.98f, 0.55f, 0.38f, _baseAlpha);
            Color sheetSoftColor = new Color(1f, 0.7f, 0.45f, _baseAlpha * 0.35f);
            Color glowColor = new Color(0.95f, 0.48f, 0.3f, GlowAlpha);
            Color glyphColor = RuneVisual.GlyphColor;
            glyphColor.a = GlyphAlpha;
            MagiaRuniczna.FxUtil.SetMatColor(_sheetMat, sheetColor);
            MagiaRuniczna.FxUtil.SetMatColor(_sheetSoftMat, sheetSoftColor);
            MagiaRuniczna.FxUtil.SetMatColor(_glowMat, glowColor);
            MagiaRuniczna.FxUtil.SetMatColor(_glyphMat, glyphColor);

            // The shared unit quad is used for the big glyph; the three arc meshes start empty and
            // are filled by the first Layout call.
            Mesh doubleQuad = GetDoubleQuad();
            _arcSheetMesh = new Mesh { name = "RoT_ArcSheet" };
            _arcGlowMesh = new Mesh { name = "RoT_ArcGlow" };
            _arcRimMesh = new Mesh { name = "RoT_ArcRim" };
            _sheet = MakeMesh("Sheet", Root.transform, _arcSheetMesh, _sheetMat).transform;
            // Sheet and SheetSoft share one mesh and differ only in material, position and scale.
            _sheetSoft = MakeMesh("SheetSoft", Root.transform, _arcSheetMesh, _sheetSoftMat).transform;
            _groundGlow = MakeMesh("GroundGlow", Root.transform, _arcGlowMesh, _glowMat).transform;
            Shader rimShader = null;
            // The rim needs an additive particle shader; if neither name resolves, the rim
            // material and transform stay null and the rim is skipped everywhere.
            try { rimShader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive"); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("ThurisazWallFx.Build#rim", e); }
            if (rimShader != null)
            {
                _rimMat = NewMat(rimShader, "RoT_Rim");
                if (_rimMat.HasProperty("_MainTex"))
                    _rimMat.mainTexture = Texture2D.whiteTexture;
                MagiaRuniczna.FxUtil.SetMatColor(_rimMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                _rim = MakeMesh("Rim", Root.transform, _arcRimMesh, _rimMat).transform;
            }
            _bigGlyph = MakeMesh("BigThurisaz", Root.transform, doubleQuad, _glyphMat).transform;

            // Queue 3050 draws these after the standard transparent queue at 3000, and the rim at
            // 3051 draws after them so its additive glow lands on top.
            foreach (Material m in new[] { _sheetMat, _sheetSoftMat, _glowMat, _glyphMat })
                if (m != null) m.renderQueue = 3050;
            if (_rimMat != null) _rimMat.renderQueue = 3051;
            if (!s_logged)
            {
                s_logged = true;
                RuneOfThurisazPlugin.Log?.LogInfo(
                    $"Thurisaz: wygląd granicy – shader {shName}, przezroczystość arkusza {_baseAlpha:0.00}");
            }

            // The light is a child of Root, so it is switched and destroyed with the wall; Layout
            // overrides its intensity, range and position each call.
            var lightGo = new GameObject("SoftGlow");
            lightGo.transform.SetParent(Root.transform, false);
            _softLight = lightGo.AddComponent<Light>();
            _softLight.type = LightType.Point;
            _softLight.color = RuneVisual.RingColor;
            _softLight.intensity = _preview ? 0.2f : 0.45f;
            _softLight.range = 4.5f;
            _softLight.shadows = LightShadows.None;
        }

        internal void SetActive(bool on)
        {
            if (Root != null) Root.SetActive(on);
        }

        /// <summary>
        /// True only when Build got a shader; it does not check the rim or the GameObjects.
        /// </summary>
        internal bool HasMaterials => _sheetMat != null && _glyphMat != null;
        /// <summary>
        /// Layout-ready check: the root, the sheet and glyph transforms, and the sheet material all
        /// exist.
        /// </summary>
        internal bool Alive =>
            Root != null && _sheet != null && _bigGlyph != null && _sheetMat != null;

        /// <summary>
        /// Tries each shader name in order and returns the first found, with its name in the out
        /// parameter. A throwing lookup is logged and skipped, and if none resolves, both the
        /// result and the name are null.
        /// </summary>
        internal static Shader WallShader(out string name)
        {
            string[] tryFirst =
            {
                "Sprites/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit",
                "Unlit/Transparent",
                "UI/Default",
                "Unlit/Color"
            };
            foreach (string n in tryFirst)
            {
                Shader sh = null;
                try { sh = Shader.Find(n); } catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("ThurisazWallFx.WallShader#1", e); }
                if (sh != null)
                {
                    name = n;
                    return sh;
                }
            }
            name = null;
            return null;
        }

        internal void Destroy()
        {
            // Glyphs go first because their materials are separate objects that destroying Root
            // would not free.
            ClearGlyphs();
            if (Root != null) Object.Destroy(Root);
            Root = null;
            // Materials and meshes are assets rather than children of Root, so they are destroyed
            // explicitly; the shared static quad is kept for other instances.
            DestroyMat(_sheetMat); _sheetMat = null;
            DestroyMat(_sheetSoftMat); _sheetSoftMat = null;
            DestroyMat(_glowMat); _glowMat = null;
            DestroyMat(_glyphMat); _glyphMat = null;
            DestroyMat(_rimMat); _rimMat = null;
            if (_arcRimMesh != null) Object.Destroy(_arcRimMesh);
            _arcRimMesh = null;
            if (_arcSheetMesh != null) Object.Destroy(_arcSheetMesh);
            _arcSheetMesh = null;
            if (_arcGlowMesh != null) Object.Destroy(_arcGlowMesh);
            _arcGlowMesh = null;
        }

        // --- per-frame layout ---

        private float GlowAlpha => _preview ? 0.025f : EmptySheetAlpha;
        /// <summary>
        /// Glyph opacity before multipliers: 0.45 in preview and 0.6 otherwise.
        /// </summary>
        private float GlyphAlpha => _preview ? 0.45f : 0.6f;

        /// <summary>
        /// Self-check used by WallSmoke. The sheet mesh must have vertices with one colour each; a
        /// rim mesh, if present, must match the sheet's vertex count and have colours. The rim
        /// material and rim transform must be both present or both absent.
        /// </summary>
        internal bool GradientMeshOk
        {
            get
            {
                if (_arcSheetMesh == null || _arcSheetMesh.vertexCount <= 0
                    || _arcSheetMesh.colors32.Length != _arcSheetMesh.vertexCount)
                    return false;
                if (_arcRimMesh != null
                    && (_arcRimMesh.vertexCount != _arcSheetMesh.vertexCount
                        || _arcRimMesh.colors32.Length != _arcRimMesh.vertexCount))
                    return false;
                return (_rimMat != null) == (_rim != null);
            }
        }

        /// <summary>
        /// Self-test in two stages. It samples WallFade and WallRim on a 21 by 9 grid, then builds
        /// a hidden preview wall, lays it out 6 wide and 2.6 high, and checks it. The probe is
        /// destroyed in finally even when the checks throw.
        /// </summary>
        internal static bool WallSmoke()
        {
            float fadeMin = 9f, fadeMax = -9f, rimMin = 9f, rimMax = -9f;
            for (int col = 0; col <= 20; col++)
            {
                for (int row = 0; row <= WallRows; row++)
                {
                    float t = col / 20f;
                    float v = row / (float)WallRows;
                    float f = WallFade(t, v);
                    float r = WallRim(t, v);
                    fadeMin = Mathf.Min(fadeMin, f);
                    fadeMax = Mathf.Max(fadeMax, f);
                    rimMin = Mathf.Min(rimMin, r);
                    rimMax = Mathf.Max(rimMax, r);
                    // Fade must fall strictly with height in every column; any equal or rising
                    // step fails the test.
                    if (row > 0 && WallFade(t, v) >= WallFade(t, (row - 1) / (float)WallRows))
                        return false;
                }
            }
            // Fade must stay within 0.1..1 and equal 1 at the bottom edge. For example,
            // WallFade(0, 0) = (0.16 + 0.84) * (0.72 + 0.28) = 1.
            if (fadeMax > 1f || fadeMin < RimVertexAlpha
                || Mathf.Abs(WallFade(0f, 0f) - 1f) > 0.001f)
                return false;
            // The rim must be strong at the sides and faint mid-wall. WallRim(0, 0.5) = 0.9 from
            // the side term, and WallRim(0.5, 0.5) is about 0.0006, below the 0.1 limit.
            if (rimMin < 0f || rimMax > 1f
                || WallRim(0f, 0.5f) < 0.8f || WallRim(0.5f, 0.5f) > RimVertexAlpha)
                return false;

            ThurisazWallFx probe = Create(null, true, "MR_SmokeWall");
            try
            {
                probe.Layout(Vector3.zero, 0f, 6f, 2.6f, 0.5f, 1f);
                return probe.Alive && probe.GradientMeshOk;
            }
            finally
            {
                probe.Destroy();
            }
        }

        /// <summary>
        /// Alpha for a sheet vertex at horizontal position t and height v, both 0..1. It decays
        /// exponentially with height and is 28% stronger toward the edges. For example, at the top
        /// centre (0.5, 1) it is (0.16 + 0.84 * e^-2.6) * 0.72, about 0.16.
        /// </summary>
        internal static float WallFade(float t, float v)
        {
            float bottom = 0.16f + 0.84f * Mathf.Exp(-2.6f * v);
            float center = Mathf.Pow(Mathf.Abs(2f * t - 1f), 3f);
            return bottom * (0.72f + 0.28f * center);
        }

        /// <summary>
        /// Rim strength is the largest of three terms: a sixth-power edge term up to 0.9, a sharp
        /// band at the bottom (v near 0) up to 0.7, and a band at the top (v near 1) up to 0.5. The
        /// result is clamped to 0..1.
        /// </summary>
        internal static float WallRim(float t, float v)
        {
            float sides = Mathf.Pow(Mathf.Abs(2f * t - 1f), 6f) * 0.9f;
            float top = Mathf.Exp(-v * 14f) * 0.7f;
            float bottom = Mathf.Exp(-(1f - v) * 18f) * 0.5f;
            return Mathf.Clamp01(Mathf.Max(sides, Mathf.Max(top, bottom)));
        }

        private void RebuildArcMeshes(float w, float h)
        {
            // Meshes are local to the wall's transform, so only a size change of 0.01 or more
            // forces a rebuild; ground and yaw changes never do.
            if (Mathf.Abs(w - _meshW) < 0.01f && Mathf.Abs(h - _meshH) < 0.01f) return;
            _meshW = w;
            _meshH = h;
            // About three columns per unit of width, clamped to 8..40. For example, width 6 gives
            // 18 columns and 19 * 9 = 171 vertices, while width 2 is raised to 8 columns.
            int cols = Mathf.Clamp(Mathf.CeilToInt(w * 3f), 8, 40);
            int rows = WallRows;
            int stride = rows + 1;
            int vc = (cols + 1) * stride;
            Vector3[] verts = new Vector3[vc];
            Vector2[] uv = new Vector2[vc];
            Color32[] cols32 = new Color32[vc];
            Color32[] rimCols32 = new Color32[vc];
            for (int col = 0; col <= cols; col++)
            {
                float t = col / (float)cols;
                float x = Mathf.Lerp(-w * 0.5f, w * 0.5f, t);
                Vector3 basePt = ThurisazArc.LocalPoint(x, w);
                for (int row = 0; row <= rows; row++)
                {
                    float v = row / (float)rows;
                    // Vertices are stored column by column, so the vertex above i is i + 1 and the
                    // vertex in the next column is i + stride.
                    int i = col * stride + row;
                    verts[i] = basePt + Vector3.up * (h * v);
                    uv[i] = new Vector2(t, v);
                    float a = WallFade(t, v);
                    // Vertex alpha carries the fade, so the sheet material colour only sets the
                    // overall tint and strength.
                    cols32[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    float rim = WallRim(t, v);
                    rimCols32[i] = new Color32(250, 140, 97, (byte)Mathf.RoundToInt(rim * RimVertexAlpha * 255f));
                }
            }
            // The ground strip has two vertices per column, 0.15 on either side of the arc normal
            // and raised 0.03 to sit just above the ground.
            var glowVerts = new Vector3[(cols + 1) * 2];
            var glowUv = new Vector2[(cols + 1) * 2];
            for (int col = 0; col <= cols; col++)
            {
                float t = col / (float)cols;
                float x = Mathf.Lerp(-w * 0.5f, w * 0.5f, t);
                Vector3 basePt = ThurisazArc.LocalPoint(x, w);
                Vector3 outN = ThurisazArc.LocalNormal(x, w);
                glowVerts[col * 2] = basePt - outN * 0.15f + Vector3.up * EmptySheetAlpha;
                glowVerts[col * 2 + 1] = basePt + outN * 0.15f + Vector3.up * EmptySheetAlpha;
                glowUv[col * 2] = new Vector2(t, 0f);
                glowUv[col * 2 + 1] = new Vector2(t, 1f);
            }
            // Each cell gets two triangles in each winding order, so the sheet is visible from
            // both sides without a two-sided shader.
            int[] tris = new int[cols * rows * 2 * 3 * 2];
            int ti = 0;
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    int a = col * stride + row, b = a + 1, c = a + stride, d = c + 1;
                    tris[ti++] = a; tris[ti++] = b; tris[ti++] = c;
                    tris[ti++] = c; tris[ti++] = b; tris[ti++] = d;
                    tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                    tris[ti++] = c; tris[ti++] = d; tris[ti++] = b;
                }
            }

            // Same double winding for the ground strip, whose columns are vertex pairs, so the
            // next pair starts at a + 2.
            int[] glowTris = new int[cols * 2 * 3 * 2];
            int gi = 0;
            for (int col = 0; col < cols; col++)
            {
                int a = col * 2, b = a + 1, c = a + 2, d = a + 3;
                glowTris[gi++] = a; glowTris[gi++] = b; glowTris[gi++] = c;
                glowTris[gi++] = c; glowTris[gi++] = b; glowTris[gi++] = d;
                glowTris[gi++] = a; glowTris[gi++] = c; glowTris[gi++] = b;
                glowTris[gi++] = c; glowTris[gi++] = d; glowTris[gi++] = b;
            }
            _arcSheetMesh.Clear();
            _arcSheetMesh.vertices = verts;
            _arcSheetMesh.uv = uv;
            _arcSheetMesh.colors32 = cols32;
            _arcSheetMesh.triangles = tris;
            _arcSheetMesh.RecalculateNormals();
            _arcSheetMesh.RecalculateBounds();
            // The rim reuses the sheet's vertices and triangles with its own colours, which keeps
            // the vertex counts equal as GradientMeshOk requires.
            if (_arcRimMesh != null)
            {
                _arcRimMesh.Clear();
                _arcRimMesh.vertices = verts;
                _arcRimMesh.uv = uv;
                _arcRimMesh.colors32 = rimCols32;
                _arcRimMesh.triangles = tris;
                _arcRimMesh.RecalculateNormals();
                _arcRimMesh.RecalculateBounds();
            }
            _arcGlowMesh.Clear();
            _arcGlowMesh.vertices = glowVerts;
            _arcGlowMesh.uv = glowUv;
            _arcGlowMesh.triangles = glowTris;
            _arcGlowMesh.RecalculateNormals();
            _arcGlowMesh.RecalculateBounds();
        }

        /// <summary>
        /// Positions and fades the wall for this call. It does nothing while Root is missing or
        /// inactive, so contact glyphs also freeze then.
        /// </summary>
        internal void Layout(Vector3 ground, float yawDeg, float width, float height,
            float thickHint, float alphaMul, float presence = 0f)
        {
            if (Root == null || !Root.activeSelf) return;

            _layoutGround = ground;
            _layoutYaw = yawDeg;
            // Width and height are floored at 1 so meshes and glyph sizing never collapse to zero.
            _layoutWidth = Mathf.Max(1f, width);
            _layoutH = Mathf.Max(1f, height);

            // Flash strength is the time left over 0.35 s, clamped to 0..1. PlayContact sets 0.38
            // s, so the flash holds at full for about 0.03 s and then falls linearly to 0.
            float flash = Time.time < _flashUntil ? Mathf.Clamp01((_flashUntil - Time.time) / 0.35f) : 0f;
            float a = Mathf.Clamp(alphaMul, 0.15f, 1.35f);
            // With full flash the multiplier rises by 85%; for example, alphaMul 1 becomes 1.85.
            a *= 1f + flash * 0.85f;

            Vector3 fwd = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.forward;
            Quaternion canvasRot = Quaternion.Euler(0f, yawDeg, 0f);

            // Soft-sheet depth offset is 18% of thickHint, clamped to 0.03..0.08; a thickHint of
            // 0.5 gives 0.09, which is capped to 0.08.
            float sheetOffset = Mathf.Clamp(thickHint * 0.18f, EmptySheetAlpha, 0.08f);

            if (_arcSheetMesh != null)
                RebuildArcMeshes(_layoutWidth, _layoutH);
            if (_sheet != null)
            {
                _sheet.position = ground;
                _sheet.rotation = canvasRot;
                _sheet.localScale = Vector3.one;
            }
            if (_sheetSoft != null)
            {
                // The soft sheet sits half that offset forward, is raised 2% of the height and is
                // shrunk slightly, so it reads as an inner halo.
                _sheetSoft.position = ground + fwd * (sheetOffset * 0.5f) + Vector3.up * (_layoutH * 0.02f);
                _sheetSoft.rotation = canvasRot;
                _sheetSoft.localScale = new Vector3(0.98f, 0.96f, 1f);
            }
            if (_rim != null)
            {
                _rim.position = ground;
                _rim.rotation = canvasRot;
                _rim.localScale = Vector3.one;
            }
            if (_groundGlow != null)
            {
                _groundGlow.position = ground;
                _groundGlow.rotation = canvasRot;
                _groundGlow.localScale = Vector3.one;
            }
            if (_bigGlyph != null)
            {
                // Glyph height is 55% of wall height within 1.1..2. Width keeps a 0.72 ratio but
                // is capped at 42% of wall width, with a floor of 1, and the height is then
                // recomputed from the width. For example, with H 2.6 and W 2, 1.43 * 0.72 = 1.03
                // is capped to 1, so the height becomes 1.39.
                float glyphH = Mathf.Clamp(_layoutH * 0.55f, 1.1f, 2f);
                float glyphW = glyphH * 0.72f;
                glyphW = Mathf.Min(glyphW, Mathf.Max(1f, _layoutWidth * 0.42f));
                glyphH = glyphW / 0.72f;
                // The glyph is placed at 52% of the height and 0.02 forward, so it draws in front
                // of the sheet.
                _bigGlyph.position = ground + Vector3.up * (_layoutH * 0.52f) + fwd * 0.02f;
                _bigGlyph.rotation = canvasRot;
                _bigGlyph.localScale = new Vector3(glyphW, glyphH, 1f);
            }
            if (_softLight != null)
            {
                _softLight.transform.position = ground + Vector3.up * (_layoutH * 0.55f);
                // Light intensity follows the clamped alpha multiplier, gets up to 60% extra from
                // the flash, and takes 60% of the presence multiplier's deviation from 1.
                _softLight.intensity = (_preview ? 0.18f : 0.42f) * a * (1f + flash * 0.6f)
                                       * (1f + (ThurisazPresence.Multiplier(presence) - 1f) * 0.6f);
                // Light range grows with width: 3.2 + 0.22 * 6 = 4.52 for a 6-wide wall.
                _softLight.range = 3.2f + _layoutWidth * 0.22f;
            }

            ApplyAlpha(a, flash, presence);
            // Contact glyphs advance only here, once per Layout call.
            TickGlyphs();
        }

        internal void PlayContact(Vector3 worldPoint)
        {
            if (Root == null) return;
            // Starts the flash that Layout reads and spawns the maximum glyph count, so a new
            // contact evicts the oldest glyphs of any earlier one.
            _flashUntil = Time.time + 0.38f;
            int splash = MaxContactGlyphs;
            for (int i = 0; i < splash; i++)
                SpawnGlyph(worldPoint, i);
        }

        private const int MaxContactGlyphs = 4;

        /// <summary>
        /// Bookkeeping for one contact glyph: its object, its own material, spawn time, lifetime in
        /// seconds and constant world velocity.
        /// </summary>
        private struct ContactGlyph
        {
            public GameObject Go;
            public Material Mat;
            public float Born;
            public float Life;
            public Vector3 Vel;
        }

        private readonly List<ContactGlyph> _glyphs = new List<ContactGlyph>(MaxContactGlyphs);

        private void SpawnGlyph(Vector3 at, int idx)
        {
            // Entries whose GameObject was destroyed elsewhere are dropped first, so the cap
            // counts only live glyphs.
            for (int i = 0; i < _glyphs.Count; i++)
            {
                if (_glyphs[i].Go == null)
                {
                    _glyphs.RemoveAt(i);
                    i--;
                }
            }
            // At the cap, the oldest entry at index 0 is evicted along with its material.
            if (_glyphs.Count >= MaxContactGlyphs)
            {
                var old = _glyphs[0];
                if (old.Go != null) Object.Destroy(old.Go);
                if (old.Mat != null) Object.Destroy(old.Mat);
                _glyphs.RemoveAt(0);
            }

            Shader sh = MagiaRuniczna.FxUtil.FindTransparentShader(out string _);
            // If no shader is found, no glyph is spawned, although an old glyph may already have
            // been evicted above.
            if (sh == null) return;

            var go = new GameObject("ThurisazContactGlyph");
            // worldPositionStays keeps world placement; the position set next is in world space.
            go.transform.SetParent(Root.transform, true);
            // Sideways offset for indices 0..3 is -0.525, -0.175, 0.175 and 0.525 along the wall's
            // yaw + 90 direction, and each glyph also starts 0.12 higher than the one before.
            float jitter = (idx - 1.5f) * 0.35f;
            go.transform.position = at + Vector3.up * (0.6f + idx * 0.12f)
                                      + Quaternion.Euler(0f, _layoutYaw + 90f, 0f) * Vector3.forward * jitter;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = GetDoubleQuad();
            var mr = go.AddComponent<MeshRenderer>();
            // Each glyph gets its own material so it can fade on its own; TickGlyphs and
            // ClearGlyphs destroy it with the glyph.
            var mat = new Material(sh) { name = "RoT_ContactGlyph" };
            if (mat.HasProperty("_MainTex")) mat.mainTexture = RuneVisual.GlyphTexture();
            Color c = RuneVisual.GlyphColor;
            c.a = 0.95f;
            MagiaRuniczna.FxUtil.SetMatColor(mat, c);
            mr.sharedMaterial = mat;
            go.transform.localScale = Vector3.one * 0.45f;

            _glyphs.Add(new ContactGlyph
            {
                Go = go,
                Mat = mat,
                Born = Time.time,
                Life = 0.7f + idx * 0.05f,
                Vel = Vector3.up * (1.1f + idx * 0.15f)
            });
        }

        private void TickGlyphs()
        {
            if (_glyphs.Count == 0) return;
            Camera cam = Camera.main;
            // Iterates backward so RemoveAt does not skip the next entry.
            for (int i = _glyphs.Count - 1; i >= 0; i--)
            {
                var g = _glyphs[i];
                if (g.Go == null) { _glyphs.RemoveAt(i); continue; }
                // t is the normalised age, clamped to 0..1; the lifetime is floored at 0.05 s to
                // avoid dividing by zero.
                float t = Mathf.Clamp01((Time.time - g.Born) / Mathf.Max(0.05f, g.Life));
                g.Go.transform.position += g.Vel * Time.deltaTime;
                // Quadratic fade-out: at half life the alpha is 0.95 * 0.25, about 0.24.
                float fade = (1f - t) * (1f - t);
                if (g.Mat != null)
                {
                    Color c = RuneVisual.GlyphColor;
                    c.a = 0.95f * fade;
                    MagiaRuniczna.FxUtil.SetMatColor(g.Mat, c);
                }
                float scale = Mathf.Lerp(0.45f, 0.28f, t);
                g.Go.transform.localScale = Vector3.one * scale;
                if (cam != null)
                {
                    // The glyph turns about the vertical axis only, facing along the horizontal
                    // line to the camera; Camera.main may be null, and then rotation is left
                    // unchanged.
                    Vector3 toCam = cam.transform.position - g.Go.transform.position;
                    toCam.y = 0f;
                    if (toCam.sqrMagnitude > 0.0001f)
                        g.Go.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
                }
                if (t >= 1f)
                {
                    Object.Destroy(g.Go);
                    if (g.Mat != null) Object.Destroy(g.Mat);
                    _glyphs.RemoveAt(i);
                }
                else
                {
                    // The struct is a copy, so it is stored back into the list.
                    _glyphs[i] = g;
                }
            }
        }

        private void ClearGlyphs()
        {
            for (int i = 0; i < _glyphs.Count; i++)
            {
                if (_glyphs[i].Go != null) Object.Destroy(_glyphs[i].Go);
                if (_glyphs[i].Mat != null) Object.Destroy(_glyphs[i].Mat);
            }
            _glyphs.Clear();
        }

        private void ApplyAlpha(float aMul, float flash, float presence = 0f)
        {
            // Layer alphas are built from base values times the multiplier, then capped and
            // floored. With aMul 1 and no flash or presence boost, a non-preview wall gets sheet
            // 0.04, soft 0.014, glow 0.03 and glyph 0.6.
            float sheet = _baseAlpha * aMul;
            float soft = _baseAlpha * 0.35f * aMul;
            float glow = GlowAlpha * aMul;
            float glyph = GlyphAlpha * Mathf.Clamp01(aMul);
            // The flash adds to the alphas with hard caps (sheet 0.12, soft 0.05, glyph 0.6), on
            // top of the flash already folded into aMul by Layout.
            if (flash > 0f)
            {
                sheet = Mathf.Min(0.12f, sheet + flash * 0.05f);
                soft = Mathf.Min(0.05f, soft + flash * EmptySheetAlpha);
                glyph = Mathf.Min(0.6f, glyph + flash * RimVertexAlpha);
            }
            float pm = ThurisazPresence.Multiplier(presence);
            // A presence multiplier above 1 scales the layers with caps. The glyph only gains 40%
            // of the extra, so pm 2 multiplies it by 1.4, up to 0.9.
            if (pm > 1f)
            {
                sheet = Mathf.Min(0.16f, sheet * pm);
                soft = Mathf.Min(0.07f, soft * pm);
                glow = Mathf.Min(0.10f, glow * pm);
                glyph = Mathf.Min(0.9f, glyph * (1f + (pm - 1f) * 0.4f));
            }
            // Floors keep the wall faintly visible: the sheet never drops below 0.03 and the glyph
            // never below 0.3.
            sheet = Mathf.Max(sheet, _preview ? EmptySheetAlpha : EmptySheetAlpha);
            glyph = Mathf.Max(glyph, 0.3f);
            if (_sheetMat != null) MagiaRuniczna.FxUtil.SetMatColor(_sheetMat, new Color(0.98f, 0.55f, 0.38f, sheet));
            if (_sheetSoftMat != null) MagiaRuniczna.FxUtil.SetMatColor(_sheetSoftMat, new Color(1f, 0.7f, 0.45f, soft));
            if (_glowMat != null) MagiaRuniczna.FxUtil.SetMatColor(_glowMat, new Color(0.95f, 0.48f, 0.3f, glow));
            if (_rimMat != null)
                MagiaRuniczna.FxUtil.SetMatColor(_rimMat, new Color(0.5f, 0.5f, 0.5f,
                    Mathf.Min(1f, 0.5f * Mathf.Clamp(aMul, 0.15f, 1.35f) * pm)));
            if (_glyphMat != null)
            {
                Color gc = RuneVisual.GlyphColor;
                gc.a = glyph;
                MagiaRuniczna.FxUtil.SetMatColor(_glyphMat, gc);
            }
        }

        private static Material NewMat(Shader sh, string name)
        {
            var m = new Material(sh);
            m.name = name;
            // DontSave keeps these runtime materials out of scene saving; they must be destroyed
            // by hand, which Destroy does.
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        private static void DestroyMat(Material m)
        {
            if (m != null) Object.Destroy(m);
        }

        /// <summary>
        /// Creates a child object that renders the given mesh with the given material; the mesh and
        /// material are shared, not copied.
        /// </summary>
        private static GameObject MakeMesh(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            return go;
        }

        private static GameObject MakeCube(string name, Transform parent, Material mat)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            // The cube's collider is removed so the visual has no physics, and the renderer takes
            // the given material.
            Object.Destroy(go.GetComponent<Collider>());
            var mr = go.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Lazily builds one unit quad centred on the origin, cached in a static field and shared
        /// by every wall and contact glyph. Both windings are present, so it renders from either
        /// side.
        /// </summary>
        private static Mesh GetDoubleQuad()
        {
            if (s_doubleQuad != null) return s_doubleQuad;
            var m = new Mesh { name = "RoT_WallQuad" };
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            // White vertex colours keep the quad neutral for shaders that multiply by vertex
            // colour.
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // front + back faces
            m.triangles = new[]
            {
                0, 2, 1, 0, 3, 2,
                0, 1, 2, 0, 2, 3
            };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_doubleQuad = m;
            return m;
        }

        private static Mesh s_doubleQuad;
    }
}
