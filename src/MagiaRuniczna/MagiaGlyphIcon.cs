/*
 * Builds textures of the shape glyph outlines and caches one per kind in each of two dictionaries.
 * Texture and TextureMed fix the size, line width, colour and glow, then go through Get. Get
 * paints every pixel in that single colour and takes only the alpha from Alpha. Alpha measures
 * each pixel centre against the segments of the MagiaGlyphShape.Outline polylines through SegDist.
 * Smoke calls Alpha directly and never touches the caches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Tekstury znaków kształtu (trójkąt, koło, kwadrat, pentagram) z konturu MagiaGlyphShape:
    /// mała ikona listy/pinezki (64 px, złota linia) i duża, miękka do efektu medytacji (256 px).
    /// </summary>
    internal static class MagiaGlyphIcon
    {
        static readonly Dictionary<GlyphKind, Texture2D> s_small = new Dictionary<GlyphKind, Texture2D>();
        static readonly Dictionary<GlyphKind, Texture2D> s_med = new Dictionary<GlyphKind, Texture2D>();

        internal static Texture2D Texture(GlyphKind kind) { return Get(s_small, kind, 64, 3.2f, new Color32(236, 196, 110, 255), false); }

        internal static Texture2D TextureMed(GlyphKind kind) { return Get(s_med, kind, 256, 7f, new Color32(200, 170, 255, 255), true); }

        static Texture2D Get(Dictionary<GlyphKind, Texture2D> cache, GlyphKind kind, int size, float width, Color32 col, bool glow)
        {
            if (kind == GlyphKind.None) return null;
            Texture2D t;
            // A cached texture that Unity has since destroyed compares equal to null, so it is
            // rebuilt and overwrites the entry.
            if (cache.TryGetValue(kind, out t) && t != null) return t;
            byte[] a = Alpha(kind, size, width, glow);
            var px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(col.r, col.g, col.b, a[i]);
            t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "MR_Znak_" + kind + "_" + size };
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(px);
            t.Apply(false);
            cache[kind] = t;
            return t;
        }

        /// <summary>Alfa linii konturu: odległość piksela od najbliższego odcinka (z poświatą dla glow).</summary>
        internal static byte[] Alpha(GlyphKind kind, int size, float width, bool glow)
        {
            var a = new byte[size * size];
            List<float[]> lines = MagiaGlyphShape.Outline(kind);
            // Outline coordinates are centred on the texture and scaled to 86% of its side; at
            // size 64 a vertex at x = 0.5 lands at 32 + 0.5 × 55.04 = 59.52 px.
            float scale = size * 0.86f, c = size * 0.5f, half = width * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f, best = float.MaxValue;
                    // Each array is a polyline of x, y pairs, and every two consecutive points
                    // form a segment. An array shorter than four values adds nothing, and with no
                    // segments at all best stays at MaxValue, so the pixel ends transparent.
                    foreach (float[] l in lines)
                        for (int i = 0; i + 3 < l.Length; i += 2)
                        {
                            float d = SegDist(px, py, c + l[i] * scale, c + l[i + 1] * scale, c + l[i + 2] * scale, c + l[i + 3] * scale);
                            if (d < best) best = d;
                        }
                    // A hard line with a one-pixel ramp: at width 3.2 (half 1.6) alpha is 1 up to
                    // 1.35 px from the line and 0 from 2.35 px.
                    float v = Mathf.Clamp01(half + 0.75f - best);
                    // The glow falls linearly from the line edge out to three widths and is capped
                    // at 0.45; at width 7 it is 0.45 at 3.5 px and gone at 24.5 px.
                    if (glow) v = Mathf.Max(v, Mathf.Clamp01(1f - (best - half) / (width * 3f)) * 0.45f);
                    a[y * size + x] = (byte)(v * 255f + 0.5f);
                }
            return a;
        }

        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay, wx = px - ax, wy = py - ay;
            float l2 = vx * vx + vy * vy;
            // t is the projection clamped onto the segment, so points past an end measure to that
            // end, and a zero-length segment measures to its start; (6, 0) against (0, 0)–(4, 0)
            // gives t = 1 and distance 2.
            float t = l2 > 0f ? Mathf.Clamp01((wx * vx + wy * vy) / l2) : 0f;
            float dx = wx - vx * t, dy = wy - vy * t;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Test dymny: każdy znak ma linię w środku pasa konturu, środek ikony pusty.</summary>
        internal static bool Smoke()
        {
            GlyphKind[] all = { GlyphKind.Triangle, GlyphKind.Circle, GlyphKind.Square, GlyphKind.Pentagram };
            foreach (GlyphKind k in all)
            {
                byte[] a = Alpha(k, 32, 2f, false);
                int ink = 0;
                for (int i = 0; i < a.Length; i++) if (a[i] > 128) ink++;
                // At 32 px and width 2, the count of pixels above half alpha must lie between 20
                // and half the texture, and the centre pixel must be empty for every kind but the
                // pentagram.
                if (ink < 20 || ink > a.Length / 2) return false;
                if (k != GlyphKind.Pentagram && a[16 * 32 + 16] != 0) return false;
            }
            return Alpha(GlyphKind.None, 8, 2f, false)[0] == 0;
        }
    }
}
