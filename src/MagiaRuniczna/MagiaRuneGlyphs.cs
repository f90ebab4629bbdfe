/*
 * Turns rune strokes into either centred point lists for line drawing or 256×256 RGBA textures.
 * Strokes are flat x,y pairs with y in 0..1 and x up to the glyph's width. Textures are baked on
 * first request and cached per rune id in two 24-slot arrays: one tinted with the rune's book
 * colour and one white. Baking places the length-weighted centre of the strokes in the middle of
 * the image and draws soft strokes with a faint halo. It then shifts the pixels so the alpha mass
 * is centred. For the white variant it also stores the UV rectangle of the ink, which InkUvWhite
 * returns after triggering a bake if needed. Setting UseShared to false makes every bake return
 * null.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znaki run jako łamane w układzie 0..1, z teksturami pieczonymi na żądanie.
    /// </summary>
    public static class MagiaRuneGlyphs
    {
        /// <summary>
        /// When false, Bake returns null and caches nothing.
        /// </summary>
        public static bool UseShared = true;
        private static readonly Texture2D[] s_tex = new Texture2D[24];
        private static readonly Texture2D[] s_texWhite = new Texture2D[24];

        public static float[][][] Strokes { get { return MagiaRuneGlyphTable.Strokes; } }

        /// <summary>
        /// The width is the largest x over all points of all strokes, or 0 when there are none. Y
        /// is not measured, because glyphs are laid out over the full 0..1 height.
        /// </summary>
        public static float Width(int id)
        {
            float max = 0f;
            foreach (float[] p in Strokes[id])
                for (int i = 0; i < p.Length; i += 2) max = Mathf.Max(max, p[i]);
            return max;
        }

        /// <summary>Wyśrodkowane i przeskalowane punkty, gotowe do LineRenderer.SetPositions.</summary>
        public static Vector3[][] Centered(int id, float scale)
        {
            // X is centred on half the width and y on 0.5, then both are scaled. For width 0.6 and
            // scale 2, the point (0.3, 1.0) becomes (0, 1, 0).
            float w = Width(id);
            float[][] st = Strokes[id];
            Vector3[][] o = new Vector3[st.Length][];
            for (int j = 0; j < st.Length; j++)
            {
                o[j] = new Vector3[st[j].Length / 2];
                for (int k = 0; k < o[j].Length; k++)
                    o[j][k] = new Vector3((st[j][2 * k] - w * 0.5f) * scale,
                                          (st[j][2 * k + 1] - 0.5f) * scale, 0f);
            }
            return o;
        }

        public static Texture2D Texture(MagiaRuneId rid)
            => Bake(rid, MagiaBookExtras.GlyphColors[(int)rid], s_tex, "MR_znak_");

        /// <summary>
        /// Biały znak z maską alfa; przy pieczeniu zapisuje też prostokąt UV atramentu.
        /// </summary>
        public static Texture2D TextureWhite(MagiaRuneId rid)
            => Bake(rid, Color.white, s_texWhite, "MR_znakW_");

        // Prostokąt UV atramentu na białej teksturze znaku; pełne pole, gdy nie ustalony.
        static readonly Rect[] s_inkUvWhite = new Rect[24];
        public static Rect InkUvWhite(MagiaRuneId rid)
        {
            int ji = (int)rid;
            // An id outside 0..23 returns the full 0..1 rectangle.
            if (ji < 0 || ji >= 24) return new Rect(0f, 0f, 1f, 1f);
            if (s_texWhite[ji] == null) TextureWhite(rid);
            Rect uv = s_inkUvWhite[ji];
            // A rectangle that was never set (for example, when UseShared is false and nothing was
            // baked) is all zero, so the full rectangle is returned instead.
            if (uv.width <= 0f || uv.height <= 0f) return new Rect(0f, 0f, 1f, 1f);
            return uv;
        }

        private static Texture2D Bake(MagiaRuneId rid, Color tint, Texture2D[] cache, string namePrefix)
        {
            int id = (int)rid;
            if (!UseShared || id < 0 || id >= 24) return null;
            // A cached texture is returned as is, so changing the tint colour later has no effect
            // on it.
            if (cache[id] != null) return cache[id];

            // The texture has mipmaps and trilinear filtering, so it can be sampled at small
            // sizes. Clamp wrapping keeps the halo from bleeding across edges.
            var bt = new Texture2D(256, 256, TextureFormat.RGBA32, true)
                { name = namePrefix + id };
            bt.wrapMode = TextureWrapMode.Clamp;
            bt.filterMode = FilterMode.Trilinear;
            bt.anisoLevel = 4;
            var t = bt;

            var px = new Color32[256 * 256];
            const int N = 256;
            const float DepthHalf = 0.7f;
            // środek znaku liczony ze środków odcinków ważonych ich długością, potem znak ustawiany w środku tekstury.
            float vw = Width(id); const float g = DepthHalf;
            float[][] st0 = Strokes[id];
            float sax = 0f, say = 0f, sw = 0f;
            for (int j = 0; j < st0.Length; j++)
            {
                float[] path = st0[j];
                for (int p = 0; p + 3 < path.Length; p += 2)
                {
                    float ax0 = path[p], ay0 = path[p + 1], bx0 = path[p + 2], by0 = path[p + 3];
                    float len = (float)Math.Sqrt((bx0 - ax0) * (bx0 - ax0) + (by0 - ay0) * (by0 - ay0));
                    if (len < 1e-5f) continue;
                    sax += (ax0 + bx0) * 0.5f * len; say += (ay0 + by0) * 0.5f * len; sw += len;
                }
            }
            // If the strokes have no usable length, the centre falls back to the middle of the
            // glyph's box.
            float cx = sw > 1e-5f ? (sax / sw) : vw * 0.5f;
            float cy = sw > 1e-5f ? (say / sw) : 0.5f;
            // Glyph coordinates are scaled by g and offset so that the centroid lands at 0.5. For
            // a centroid of (0.3, 0.5), ox = 0.5 − 0.21 = 0.29 and oy = 0.15.
            float ox = 0.5f - cx * g;
            float oy = 0.5f - cy * g;
            const float r = 0.042f, outer = 0.06f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    Vector2 p = new Vector2((x + 0.5f) / N, (y + 0.5f) / N);
                    // The start value 9 is larger than any distance inside the unit square, so the
                    // first segment always replaces it.
                    float dist = 9f;
                    foreach (float[] st in st0)
                        for (int j = 0; j + 3 < st.Length; j += 2)
                        {
                            Vector2 a = new Vector2(ox + st[j] * g, oy + st[j + 1] * g);
                            Vector2 ba = new Vector2(ox + st[j + 2] * g, oy + st[j + 3] * g) - a;
                            // The pixel is projected onto the segment, with h clamped to 0..1 so
                            // that the nearest point stays between the segment's ends.
                            float h = Mathf.Clamp01(Vector2.Dot(p - a, ba) / Mathf.Max(1e-6f, ba.sqrMagnitude));
                            dist = Mathf.Min(dist, Vector2.Distance(p, a + ba * h));
                        }
                    // The stroke radius is 0.042 of the texture, with a ramp about 1.5 pixels
                    // wide. A pixel exactly at the radius gets 0.5, and pixels well inside it get
                    // 1.
                    float inside = Mathf.Clamp01((r - dist) / (1.5f / (float)N) + 0.5f);
                    float haze = Mathf.Clamp01(1f - (dist - r) / outer);
                    // The halo fades from 1 at the stroke edge to 0 at 0.06 beyond it. Squaring
                    // and scaling cap it at 0.35 alpha.
                    haze *= haze * 0.35f;
                    float a01 = Mathf.Max(inside, haze);
                    // Stroke cores are pushed further toward white than the halo is.
                    float hot = Mathf.Lerp(0.35f, 0.6f, inside);
                    Color c = Color.Lerp(tint, Color.white, hot);
                    px[y * N + x] = new Color32((byte)(255f * c.r), (byte)(255f * c.g), (byte)(255f * c.b), (byte)(255f * a01));
                }
            // Recentring happens before the ink rectangle is measured, so that rectangle matches
            // the final pixels.
            RecenterAlphaMass(px, N);
            // UV atramentu z maski alfa białej tekstury.
            if (cache == s_texWhite)
            {
                var alphaPx = new Byte[65536];
                for (int ap = 0; ap < 65536; ap++) alphaPx[ap] = px[ap].a;
                float minU, minV, maxU, maxV;
                // The rectangle is measured on the alpha channel with a threshold of 24. If it
                // cannot be found, the full rectangle is stored.
                if (MagiaPasGlyphFitRules.InkUvFromAlpha(alphaPx, N, 24, out minU, out minV, out maxU, out maxV))
                {
                    s_inkUvWhite[id] = new Rect(minU, minV, maxU - minU, maxV - minV);
                }
                else s_inkUvWhite[id] = new Rect(0f, 0f, 1f, 1f);
            }
            t.SetPixels32(px);
            // Mipmaps are rebuilt, and the pixels stay readable on the CPU.
            t.Apply(true, false);
            cache[id] = t;
            return t;
        }

        /// <summary>
        /// The alpha-weighted centroid of pixels with alpha of at least 24 is moved to the pixel
        /// centre (127.5, 127.5) by a whole-pixel shift. A centroid x of 130.2 gives dx =
        /// round(−2.7) = −3. Pixels shifted past an edge are dropped, and uncovered pixels become
        /// transparent.
        /// </summary>
        private static void RecenterAlphaMass(Color32[] px, int n)
        {
            double sx = 0, sy = 0, sw = 0;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int a = px[y * n + x].a;
                    if (a < 24) continue;
                    sx += x * (double)a; sy += y * (double)a; sw += a;
                }
            // If no pixel reaches the threshold, the image is left unchanged.
            if (sw < 1d) return;
            float cx = (float)(sx / sw), cy = (float)(sy / sw);
            int dx = Mathf.RoundToInt(n * 0.5f - 0.5f - cx);
            int dy = Mathf.RoundToInt(n * 0.5f - 0.5f - cy);
            if (dx == 0 && dy == 0) return;
            var dst = new Color32[n * n];
            for (int i = 0; i < dst.Length; i++) dst[i] = new Color32(0, 0, 0, 0);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int nx = x + dx, ny = y + dy;
                    if ((uint)nx >= (uint)n || (uint)ny >= (uint)n) continue;
                    dst[ny * n + nx] = px[y * n + x];
                }
            Array.Copy(dst, px, px.Length);
        }
    }
}
