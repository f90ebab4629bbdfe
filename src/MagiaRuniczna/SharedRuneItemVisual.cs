/*
 * Builds a rune item model and matching inventory icons whose colours follow an item level from 1
 * to MaxLevel. Build finds a supported shader once and caches it, lazily creates shared meshes and
 * a shared body material, then stacks a graphite slab, a rim, a halo sphere, a ball sphere and two
 * crossed glyph quads under a new root, handing the per-instance materials to a RuneItemOrb. The
 * orb spins and pulses its glyph pivot every frame and every 0.35 s re-reads the level from a
 * parent ItemDrop or the local player's right-hand item, recolouring ball and halo when it
 * changes. MakeInventoryIcon paints the same layers into a texture on the CPU, so BallColorFor and
 * HaloColorFor are the one level-to-colour mapping for both model and icon.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    public static class SharedRuneItemVisual
    {
        public static readonly Color Graphite = new Color(0.16f, 0.17f, 0.19f, 1f);
        public static readonly Color GraphiteEdge = new Color(0.22f, 0.23f, 0.26f, 1f);
        /// <summary>
        /// Ball colours keep alpha below 1, and the icon scales the ball's coverage alpha by it.
        /// </summary>
        public static readonly Color Copper = new Color(0.72f, 0.48f, 0.28f, 0.82f);
        public static readonly Color Silver = new Color(0.78f, 0.80f, 0.86f, 0.82f);
        public static readonly Color Gold = new Color(0.92f, 0.74f, 0.28f, 0.85f);
        public static readonly Color RedMax = new Color(0.88f, 0.18f, 0.14f, 0.88f);

        /// <summary>
        /// Upper bound for every level clamp in this file and the length of the array from
        /// MakeInventoryIcons.
        /// </summary>
        public const int MaxLevel = 4;

        /// <summary>
        /// Created once by EnsureMeshes and shared by every orb; RuneItemOrb.OnDestroy leaves them
        /// alone.
        /// </summary>
        private static Mesh s_cube;
        private static Mesh s_sphere;
        private static Mesh s_quad;

        /// <summary>
        /// Shared by all bodies, unlike the rim, ball, halo and glyph materials, which are made per
        /// orb.
        /// </summary>
        private static Material s_bodyMat;

        /// <summary>
        /// Set only on a successful search, so a failed search is repeated on every later call.
        /// </summary>
        private static Shader s_shader;
        private static string s_shaderName;

        /// <summary>
        /// The level is clamped first, so 0 or a negative level gives Copper and 7 gives RedMax.
        /// </summary>
        public static Color BallColorFor(int level)
        {
            switch (Mathf.Clamp(level, 1, MaxLevel))
            {
                case 2: return Silver;
                case 3: return Gold;
                case 4: return RedMax;
                default: return Copper;
            }
        }

        public static Color HaloColorFor(int level)
        {
            Color c = BallColorFor(level);
            // Uses the ball's RGB with a fainter alpha: level 3 gives Gold RGB at alpha 0.14,
            // while 4 or above gives 0.22.
            c.a = level >= 4 ? 0.22f : 0.14f;
            return c;
        }

        /// <summary>
        /// Always returns an orb; when no shader is found the orb has no children and null
        /// materials, which ApplyLevel tolerates because SetMatColor ignores null.
        /// </summary>
        public static RuneItemOrb Build(Transform parent, float size, Texture2D glyph, Color glyphTint,
                                        string name = "RuneItem", int initialLevel = 1)
        {
            string chosenName;
            Shader sh = FindShader(out chosenName);

            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            // Clamped to at least 0.01, so a zero or negative size cannot collapse or mirror the
            // model.
            root.transform.localScale = Vector3.one * Mathf.Max(0.01f, size);

            RuneItemOrb orb = root.AddComponent<RuneItemOrb>();

            // Logged once, at Info level on a headless server and at Warning otherwise.
            if (sh == null)
            {
                MagiaLog.Once("sharedRuneItemVisual.noShader",
                    "SharedRuneItemVisual: brak shadera – model przedmiotu pominięty"
                    + (MagiaSmokeTest.Headless ? " (serwer bez grafiki – oczekiwane)." : "."),
                    MagiaSmokeTest.Headless
                        ? BepInEx.Logging.LogLevel.Info
                        : BepInEx.Logging.LogLevel.Warning);
                return orb;
            }

            // Both helpers need the shader found above; EnsureBodyMat uses it only on its first
            // call.
            EnsureMeshes();
            EnsureBodyMat(sh);

            GameObject body = MakeMeshChild(root.transform, "GraphiteBody", s_cube, s_bodyMat);
            body.transform.localScale = new Vector3(0.60f, 1.00f, 0.16f);
            body.transform.localPosition = Vector3.zero;

            // Explicit render queues fix the draw order of the see-through layers: rim 2999, body
            // 3000, halo 3002, ball 3003, glyph 3004. The rim is slightly wider and taller than
            // the body but thinner, so it shows as an edge around the outline.
            Material rimMat = new Material(sh) { name = "MR_RuneBodyRim", renderQueue = 2999 };
            // A white texture lets the material colour alone decide the tint on shaders that
            // sample _MainTex.
            if (rimMat.HasProperty("_MainTex")) rimMat.mainTexture = Texture2D.whiteTexture;
            SetMatColor(rimMat, GraphiteEdge);
            GameObject rim = MakeMeshChild(root.transform, "GraphiteRim", s_cube, rimMat);
            rim.transform.localScale = new Vector3(0.64f, 1.04f, 0.12f);
            rim.transform.localPosition = Vector3.zero;

            int lvl = Mathf.Clamp(initialLevel, 1, MaxLevel);

            Material ballMat = new Material(sh) { name = "MR_RuneBall", renderQueue = 3003 };
            if (ballMat.HasProperty("_MainTex")) ballMat.mainTexture = Texture2D.whiteTexture;
            SetMatColor(ballMat, BallColorFor(lvl));

            Material haloMat  = new Material(sh) { name = "MR_RuneBallHalo", renderQueue = 3002 };
            if (haloMat.HasProperty("_MainTex"))  haloMat.mainTexture  = Texture2D.whiteTexture;
            SetMatColor(haloMat, HaloColorFor(lvl));

            // The halo (0.94) is larger than the ball (0.78), and both are centred in a slab only
            // 0.16 deep, so they bulge out of both faces.
            GameObject halo = MakeMeshChild(root.transform, "BallHalo", s_sphere, haloMat);
            halo.transform.localScale = Vector3.one * 0.94f;
            halo.transform.localPosition = Vector3.zero;

            GameObject ball = MakeMeshChild(root.transform, "Ball", s_sphere, ballMat);
            ball.transform.localScale = Vector3.one * 0.78f;
            ball.transform.localPosition = Vector3.zero;

            Material glyphMat = new Material(sh) { name = "MR_RuneGlyph", renderQueue = 3004 };
            if (glyphMat.HasProperty("_MainTex"))
                glyphMat.mainTexture = glyph != null ? (Texture)glyph : Texture2D.whiteTexture;
            // A tint with alpha at or below 0.01 counts as unset and becomes white, so a default
            // Color still shows the glyph; the same rule is stored in m_glyphTint.
            SetMatColor(glyphMat, glyphTint.a > 0.01f ? glyphTint : Color.white);

            // A separate pivot lets LateUpdate rotate and scale the glyphs without moving the body
            // or ball.
            GameObject pivot = new GameObject("GlyphPivot");
            pivot.transform.SetParent(root.transform, false);

            GameObject g1 = MakeMeshChild(pivot.transform, "Glyph1", s_quad, glyphMat);
            g1.transform.localScale = Vector3.one * 0.6f;

            GameObject g2 = MakeMeshChild(pivot.transform, "Glyph2", s_quad, glyphMat);
            g2.transform.localScale = Vector3.one * 0.6f;
            // The second quad is turned 90° about Y, forming a cross so the glyph stays visible
            // from the side while the pivot spins.
            g2.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

            orb.m_glyphPivot = pivot.transform;
            orb.m_ball  = ball.GetComponent<MeshRenderer>();
            orb.m_halo  = halo.GetComponent<MeshRenderer>();
            orb.m_body  = body.GetComponent<MeshRenderer>();
            // Both glyph renderers share the single glyphMat.
            orb.m_glyphs = new[] { g1.GetComponent<MeshRenderer>(), g2.GetComponent<MeshRenderer>() };
            orb.m_ballMat  = ballMat;
            orb.m_haloMat  = haloMat;
            orb.m_glyphMat = glyphMat;
            orb.m_rimMat   = rimMat;
            orb.m_glyphTint = glyphTint.a > 0.01f ? glyphTint : Color.white;

            // force makes ApplyLevel store lvl and write the colours even when lvl equals the
            // default m_level of 1.
            orb.ApplyLevel(lvl, force: true);
            return orb;
        }

        /// <summary>
        /// Shadows and light and reflection probes are turned off, so the parts are coloured only
        /// by their materials.
        /// </summary>
        private static GameObject MakeMeshChild(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }

        private static void EnsureBodyMat(Shader sh)
        {
            // The first call wins; later calls keep this material.
            if (s_bodyMat != null) return;
            s_bodyMat = new Material(sh) { name = "MR_RuneGraphite", renderQueue = 3000 };
            if (s_bodyMat.HasProperty("_MainTex")) s_bodyMat.mainTexture = Texture2D.whiteTexture;
            SetMatColor(s_bodyMat, Graphite);
        }

        private static void EnsureMeshes()
        {
            // The primitive's mesh is copied, so writing vertex colours leaves Unity's built-in
            // mesh unchanged; DestroyImmediate removes the temporary primitive and its collider at
            // once.
            if (s_cube == null)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                s_cube = UnityEngine.Object.Instantiate(g.GetComponent<MeshFilter>().sharedMesh);
                s_cube.name = "MR_RuneCube";
                WhiteVerts(s_cube);
                UnityEngine.Object.DestroyImmediate(g);
            }
            if (s_sphere == null)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                s_sphere = UnityEngine.Object.Instantiate(g.GetComponent<MeshFilter>().sharedMesh);
                s_sphere.name = "MR_RuneSphere";
                WhiteVerts(s_sphere);
                UnityEngine.Object.DestroyImmediate(g);
            }
            if (s_quad == null)
            {
                var m = new Mesh { name = "MR_RuneGlyphQuad" };
                m.vertices = new[] {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f,  0.5f, 0f), new Vector3(-0.5f,  0.5f, 0f) };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                // Each triangle appears with both windings, so the quad is drawn from front and
                // back whatever the shader's culling.
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                m.RecalculateNormals();
                m.RecalculateBounds();
                s_quad = m;
            }
        }

        /// <summary>
        /// White vertex colours let shaders that multiply by vertex colour, such as the sprite and
        /// particle candidates, show the material colour unchanged.
        /// </summary>
        private static void WhiteVerts(Mesh m)
        {
            var cols = new Color[m.vertexCount];
            for (int i = 0; i < cols.Length; i++) cols[i] = Color.white;
            m.colors = cols;
        }

        /// <summary>
        /// Writes the colour to whichever of the three colour properties the shader exposes; a null
        /// material is ignored.
        /// </summary>
        internal static void SetMatColor(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        }

        /// <summary>
        /// Entry i holds the icon for level i+1. Each call creates new textures and sprites.
        /// </summary>
        public static Sprite[] MakeInventoryIcons(Texture2D glyph, Color glyphTint, int size = 256)
        {
            // For example, 512 becomes 256 and 32 becomes 64.
            size = Mathf.Clamp(size, 64, 256);
            Sprite[] row = new Sprite[MaxLevel];
            for (int lvl = 1; lvl <= MaxLevel; lvl++)
                row[lvl - 1] = MakeInventoryIcon(lvl, glyph, glyphTint, size);
            return row;
        }

        public static Sprite MakeInventoryIcon(int level, Texture2D glyph, Color glyphTint, int size = 256)
        {
            size = Mathf.Clamp(size, 64, 256);
            level = Mathf.Clamp(level, 1, MaxLevel);

            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true)
            {
                name = "MR_RuneIcon_L" + level,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(0, 0, 0, 0);

            // The centre sits between pixel centres: 127.5 at size 256, where the slab
            // half-extents are 76.8 by 107.52 and the corner radius is 15.36.
            float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f;
            float rx = size * 0.30f, ry = size * 0.42f, rr = size * 0.06f;

            Color32 graphite = To32(Graphite);
            Color32 edge     = To32(GraphiteEdge);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Signed distance to the rounded rectangle, negative inside. At size 256,
                    // pixel (127,127) gives qx=−60.94 and qy=−91.66, so sd=−60.94−15.36=−76.3,
                    // which is inside with alpha 1.
                    float qx = Mathf.Abs((float)x - cx) - (rx - rr);
                    float qy = Mathf.Abs((float)y - cy) - (ry - rr);
                    float ax = Mathf.Max(qx, 0f), ay = Mathf.Max(qy, 0f);
                    float sd = Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rr;
                    if (sd <= 0.5f)
                    {
                        // Alpha ramps from 1 at sd=−0.5 to 0 at sd=0.5 for a smooth edge. Pixels
                        // less than 1.2 px inside the edge take the edge colour as an outline.
                        // grad brightens rows toward higher y, and row 0 is the bottom in Unity
                        // textures.
                        float a = Mathf.Clamp01(0.5f - sd);
                        float grad = Mathf.Lerp(0.85f, 1.05f, y / (float)(size - 1));
                        Color32 col = (sd > -1.2f)
                            ? new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(edge.r * grad), 0, 255),
                                          (byte)Mathf.Clamp(Mathf.RoundToInt(edge.g * grad), 0, 255),
                                          (byte)Mathf.Clamp(Mathf.RoundToInt(edge.b * grad), 0, 255),
                                          (byte)Mathf.RoundToInt(a * 255f))
                            : new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(graphite.r * grad), 0, 255),
                                          (byte)Mathf.Clamp(Mathf.RoundToInt(graphite.g * grad), 0, 255),
                                          (byte)Mathf.Clamp(Mathf.RoundToInt(graphite.b * grad), 0, 255),
                                          (byte)Mathf.RoundToInt(a * 255f));
                        pixels[y * size + x] = col;
                    }
                }
            }

            Color ballC = BallColorFor(level);
            float bcx = cx, bcy = cy;
            // Ball radius is 0.27·size (69.12 at 256), narrower than the slab's half-width of
            // 0.30·size, so the whole ball lies on opaque slab.
            float br = size * 0.27f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - bcx, dy = y - bcy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    if (dist > br + 1.2f) continue;
                    // fill is 1 up to br−0.4 and falls to 0 at br+0.8, giving a 1.2 px soft rim.
                    float fill = Mathf.Clamp01((br + 0.8f - dist) / 1.2f);
                    // The highlight centre sits about 0.71·br right and 0.86·br up, just beyond
                    // the disc, so the upper-right of the ball whitens by up to 35%.
                    float hx = dx / br * 0.35f - 0.25f, hy = dy / br * 0.35f - 0.30f;
                    float hot = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) * 2.2f) * 0.35f;
                    Color tinted = Color.Lerp(ballC, Color.white, hot);
                    // The highlight changes only colour, not transparency.
                    tinted.a = ballC.a;

                    Color32 cur = pixels[y * size + x];
                    float curA = cur.a / 255f;
                    Color mixed = Color.Lerp(new Color(cur.r / 255f, cur.g / 255f, cur.b / 255f, curA),
                                             tinted, fill);
                    // The colour is replaced in proportion to fill, and alpha only rises, so the
                    // ball never makes a pixel more transparent than the slab beneath.
                    mixed.a = Mathf.Max(curA, fill * ballC.a);
                    pixels[y * size + x] = To32(mixed);
                }
            }

            Color haloC = HaloColorFor(level);
            // The ring spans 1.03·br to 1.30·br. shape is a tent peaking at 1.165·br and zero at
            // both bounds, and squaring it softens the falloff. At level 4 the peak alpha is 0.22.
            // The outer radius (0.351·size) passes the slab's sides, so the ring also shows
            // faintly on empty pixels there.
            float hR0 = br * 1.03f, hR1 = br * 1.30f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - bcx, dy = y - bcy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    if (dist < hR0 || dist > hR1) continue;
                    float shape = Mathf.Clamp01(1f - Mathf.Abs((dist - (hR0 + hR1) * 0.5f) / ((hR1 - hR0) * 0.5f)));
                    float alpha = (shape * shape) * (float)haloC.a;

                    Color32 cur = pixels[y * size + x];
                    float curA = cur.a / 255f;
                    Color mixed = Color.Lerp(new Color(cur.r / 255f, cur.g / 255f, cur.b / 255f, curA),
                                             new Color(haloC.r, haloC.g, haloC.b, 1f), alpha);
                    mixed.a = Mathf.Max(curA, alpha);
                    pixels[y * size + x] = To32(mixed);
                }
            }

            if (glyph != null)
            {
                // The glyph fills a square of side 1.55·br (about 107 px at 256) centred on the
                // ball; pixels outside the texture are skipped.
                float gSize = br * 1.55f;
                int gox = Mathf.RoundToInt(bcx - gSize * 0.5f);
                int goy = Mathf.RoundToInt(bcy - gSize * 0.5f);
                int side = Mathf.Max(1, Mathf.RoundToInt(gSize));
                for (int gy = 0; gy < side; gy++)
                {
                    for (int gx = 0; gx < side; gx++)
                    {
                        int px = gox + gx, py = goy + gy;
                        if (px < 0 || py < 0 || px >= size || py >= size) continue;
                        float u = (gx + 0.5f) / side;
                        float v = (gy + 0.5f) / side;
                        Color g = glyph.GetPixelBilinear(u, v);
                        // Coverage is alpha times the brightest channel, so dark or transparent
                        // glyph pixels count as empty, and anything below 0.05 is left untouched.
                        float coverage = g.a * Mathf.Max(g.r, Mathf.Max(g.g, g.b));
                        if (coverage < 0.05f) continue;
                        // Only the tint's RGB is used, with alpha forced to 1; unlike Build, a
                        // near-transparent tint is not swapped for white here.
                        Color src = glyphTint;
                        src.a = 1f;
                        Color32 cur = pixels[py * size + px];
                        float curA = cur.a / 255f;
                        Color mixed = Color.Lerp(new Color(cur.r / 255f, cur.g / 255f, cur.b / 255f, curA),
                                                 src, Mathf.Clamp01(coverage * 0.95f));
                        mixed.a = Mathf.Max(curA, coverage);
                        pixels[py * size + px] = To32(mixed);
                    }
                }
            }

            t.SetPixels32(pixels);
            // Mipmaps are rebuilt and the texture stays readable on the CPU.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: false);

            // A centred pivot, 100 pixels per unit and a full-rect mesh, so a 256 px icon spans
            // 2.56 units.
            return Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f,
                                 extrude: 0u, meshType: SpriteMeshType.FullRect);
        }

        /// <summary>
        /// Rounds and clamps each channel, so values above 1, such as brightened edge colours,
        /// become 255.
        /// </summary>
        private static Color32 To32(Color c)
        {
            return new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
                               (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
                               (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255),
                               (byte)Mathf.Clamp(Mathf.RoundToInt(c.a * 255f), 0, 255));
        }

        /// <summary>
        /// Tries the candidates in order and caches the first one that is found and supported,
        /// along with its name. An exception from Shader.Find is logged and that candidate is
        /// skipped. When none qualifies it returns null with a null name.
        /// </summary>
        internal static Shader FindShader(out string name)
        {
            if (s_shader != null) { name = s_shaderName; return s_shader; }

            string[] candidates =
            {
                "Sprites/Default",
                "UI/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit",
                "Unlit/Transparent"
            };
            foreach (string cand in candidates)
            {
                Shader sh = null;
                try { sh = Shader.Find(cand); } catch (Exception ex) { MagiaLog.Site("SharedRuneItemVisual#L354", ex); }
                if (sh != null && sh.isSupported)
                {
                    s_shader = sh;
                    s_shaderName = cand;
                    name = cand;
                    return sh;
                }
            }
            name = null;
            return null;
        }
    }

    /// <summary>
    /// Build fills these fields. The orb owns the four per-instance materials and destroys them
    /// with itself.
    /// </summary>
    public class RuneItemOrb : MonoBehaviour
    {
        public Transform m_glyphPivot;
        public MeshRenderer m_ball, m_halo, m_body;
        public MeshRenderer[] m_glyphs;
        public Material m_ballMat, m_haloMat, m_glyphMat, m_rimMat;
        public Color m_glyphTint = Color.white;

        private int m_level = 1;
        private float m_seed;
        private float m_nextCheck;
        /// <summary>
        /// A random seed in [0,10) offsets the spin angle by up to 360° and the pulse phase, so
        /// orbs don't move in lockstep.
        /// </summary>
        private void Awake() { m_seed = UnityEngine.Random.value * 10f; }

        private void LateUpdate()
        {
            if (m_glyphPivot != null)
            {
                // Sets the world rotation, not the local one, so the glyphs turn at 4° per second
                // about world Y whatever the parent's tilt.
                m_glyphPivot.rotation = Quaternion.Euler(0f,
                    (Time.time * 4f + m_seed * 36f) % 360f, 0f);
                // The scale pulses by ±2% with a period of about 9 s.
                float pulse = 1f + Mathf.Sin(Time.time * 0.7f + m_seed) * 0.02f;
                m_glyphPivot.localScale = Vector3.one * pulse;
            }

            // The level check is throttled to every 0.35 s of unscaled time, so it keeps running
            // when the time scale is 0.
            if (Time.unscaledTime < m_nextCheck) return;
            m_nextCheck = Time.unscaledTime + 0.35f;

            int lv = ResolveLevel();
            if (lv != m_level) ApplyLevel(lv);
        }

        /// <summary>
        /// Only the ball and halo are recoloured; glyph and rim keep their colours.
        /// </summary>
        public void ApplyLevel(int level, bool force = false)
        {
            level = Mathf.Clamp(level, 1, SharedRuneItemVisual.MaxLevel);
            if (!force && level == m_level) return;
            m_level = level;

            SharedRuneItemVisual.SetMatColor(m_ballMat,  SharedRuneItemVisual.BallColorFor(level));
            SharedRuneItemVisual.SetMatColor(m_haloMat,  SharedRuneItemVisual.HaloColorFor(level));
        }

        /// <summary>
        /// Takes the level from the quality of a parent ItemDrop first, then from the local
        /// player's right-hand item, then keeps the current level. Quality 0 becomes 1 and 6
        /// becomes 4. An exception is logged and the next source is tried.
        /// </summary>
        private int ResolveLevel()
        {
            try
            {
                ItemDrop drop = GetComponentInParent<ItemDrop>();
                if (drop != null && drop.m_itemData?.m_shared != null)
                    return Mathf.Clamp(Mathf.Max(1, drop.m_itemData.m_quality), 1, SharedRuneItemVisual.MaxLevel);
            }
            catch (Exception ex) { MagiaLog.Site("SharedRuneItemVisual#L415", ex); }

            try
            {
                Player lp = Player.m_localPlayer;
                if (lp != null)
                {
                    ItemDrop.ItemData right = lp.RightItem;
                    if (right != null && right.m_shared != null)
                        return Mathf.Clamp(Mathf.Max(1, right.m_quality), 1, SharedRuneItemVisual.MaxLevel);
                }
            }
            catch (Exception ex) { MagiaLog.Site("SharedRuneItemVisual#L427", ex); }

            // m_level is always at least 1 after ApplyLevel's clamp, so this returns the current
            // level and LateUpdate changes nothing.
            return m_level <= 0 ? 1 : m_level;
        }

        /// <summary>
        /// Destroys only the materials this orb made; the shared meshes and body material stay.
        /// </summary>
        private void OnDestroy()
        {
            if (m_ballMat)  UnityEngine.Object.Destroy(m_ballMat);
            if (m_haloMat)  UnityEngine.Object.Destroy(m_haloMat);
            if (m_glyphMat) UnityEngine.Object.Destroy(m_glyphMat);
            if (m_rimMat)   UnityEngine.Object.Destroy(m_rimMat);
        }
    }
}
