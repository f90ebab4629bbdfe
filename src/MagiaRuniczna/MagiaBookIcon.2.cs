/*
 * Draws a round rune medallion into a 256×256 RGBA texture and wraps it in a sprite, one per rune
 * and equipped state. For checks the failure flag and the cache first, and only builds a texture
 * on a miss. To build one it calls Pixels, which works out for every pixel an antialiased disc,
 * shaded body, coloured ring with a soft inner glow, and the rune's strokes, using SegDist for the
 * distance to each stroke. Sprites stay cached for the life of the process, and one exception
 * switches the generator off for good.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ikona runy w ekwipunku: okrągły medalion z glifem runy,
    /// czerwień dla założonej runy, mosiądz dla zdjętej.
    /// Tło medalionu nie zmienia się nigdy, dzięki temu gracz widzi różnicę kolorem.
    /// </summary>
    public static class MagiaBookIcon
    {
        public const int Size = 256;
        public static readonly Color32 Body = new Color32(46, 34, 28, 255);
        public static readonly Color32 BodyLight = new Color32(74, 56, 45, 255);
        public static readonly Color32 Seam = new Color32(89, 230, 255, 255);
        public static readonly Color32 SeamDim = new Color32(64, 112, 124, 255);
        public static readonly Color32 RuneOn = new Color32(235, 40, 30, 255);
        public static readonly Color32 RuneOff = new Color32(150, 112, 40, 255);
        /// <summary>
        /// Two slots per rune: index runeId * 2, plus 1 when equipped; rune 5 equipped lands in
        /// slot 11.
        /// </summary>
        private static readonly Sprite[] s_cache = new Sprite[24 * 2];
        /// <summary>
        /// Set by the first exception in For; after that For returns null without retrying.
        /// </summary>
        private static bool s_failed;

        public static Sprite For(MagiaRuneId id, bool equipped)
        {
            if (s_failed) return null;
            int runeId = (byte)id;
            // Ids of 24 or more have no cache slot and get null instead of an icon.
            if (runeId < 0 || runeId >= 24) return null;
            int cacheId = runeId * 2 + (equipped ? 1 : 0);
            if (s_cache[cacheId] != null) return s_cache[cacheId];
            try
            {
                Color32[] px = Pixels(runeId, equipped);
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
                {
                    name = "MR_KsiegaIkona_" + runeId + (equipped ? "_on" : "_off"),
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4
                };
                tex.SetPixels32(px);
                // Rebuilds the mipmap chain from the uploaded pixels and makes the texture
                // non-readable, so its pixels cannot be read back afterwards.
                tex.Apply(true, true);
                s_cache[cacheId] = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                return s_cache[cacheId];
            }
            catch (Exception ex)
            {
                s_failed = true;
                MagiaLog.Site("MagiaBookIcon.For", ex);
                return null;
            }
        }

        internal static Color32[] Pixels(int runeId, bool lit)
        {
            Color32[] px = new Color32[Size * Size];
            Color rune = lit ? (Color)RuneOn : (Color)RuneOff;
            float glow = lit ? 0.35f : 0.08f;

            float c = (Size - 1) * 0.5f;
            // Disc radius 117.76 px; with ring half-width 4.48 the ring centre line sits at 108.8
            // px.
            float outer = Size * 0.5f - 10.24f;
            float ring = 4.48f;
            float inner = outer - ring * 2f;
            Vector3[][] strokes = MagiaRuneGlyphs.Centered(Mathf.Clamp(runeId, 0, 23), 0.52f);
            float ext = outer * 1.66f;
            float aa = 8.192f;

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float ux = x - c, uy = y - c;
                    float r = Mathf.Sqrt(ux * ux + uy * uy);
                    // One-pixel antialiased rim: alpha is 1 up to r = outer - 0.5, 0.5 at r =
                    // outer, 0 from outer + 0.5.
                    float alpha = Mathf.Clamp01(outer + 0.5f - r);
                    if (alpha <= 0f)
                    {
                        px[y * Size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    float depth = Mathf.Clamp01(Mathf.Clamp01(1f - r / outer) * 1.20f - Mathf.Max(0f, (ux + uy) / (2f * outer)) * 0.35f);
                    Color col = Color.Lerp(Body, BodyLight, depth);
                    // Ring coverage is 1 within 4.48 px of the inner radius and fades over the
                    // next pixel; innerGlow adds a weaker tint out to 13.44 px, scaled by 0.35
                    // when lit and 0.08 when not.
                    float miter = Mathf.Clamp01(ring - Mathf.Abs(r - inner) + 0.5f);
                    float innerGlow = Mathf.Clamp01(1f - Mathf.Abs(r - inner) / (ring * 3f)) * glow;
                    col = Color.Lerp(col, rune, Mathf.Max(miter, innerGlow));

                    // Glyph coordinates are pixel offsets divided by ext (about 195.5), so
                    // strokeDist * ext turns back into pixels.
                    float gx = ux / ext, gy = uy / ext;
                    float strokeDist = 1e9f;
                    foreach (Vector3[] stroke in strokes)
                        for (int i = 0; i + 1 < stroke.Length; i++)
                            strokeDist = Mathf.Min(strokeDist, SegDist(gx, gy, stroke[i].x, stroke[i].y, stroke[i + 1].x, stroke[i + 1].y));
                    // Solid within 8.192 px of a stroke's centre line, fading to zero over one
                    // more pixel.
                    float mark = Mathf.Clamp01(aa - strokeDist * ext + 0.5f);
                    col = Color.Lerp(col, rune, mark);
                    col.a = alpha;
                    px[y * Size + x] = col;
                }
            }
            return px;
        }

        internal static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay;
            float len2 = vx * vx + vy * vy;
            // t is the point's projection onto the segment, clamped to its ends; a zero-length
            // segment measures to its start. Example: point (3,0) against (0,0)–(2,0) gives t = 1
            // and distance 1.
            float t = len2 > 1e-9f ? Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy) / len2) : 0f;
            float dx = px - (ax + t * vx), dy = py - (ay + t * vy);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
