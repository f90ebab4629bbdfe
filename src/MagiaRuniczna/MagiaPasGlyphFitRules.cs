/*
 * Layout maths for drawing the Esencja glyph inside its slot. InkUvFromAlpha finds the UV box
 * around the glyph's visible pixels in a square alpha map. FitDest turns a slot rectangle plus
 * that UV box into a destination rectangle centred on the slot. The larger side of the result is
 * the fill fraction times the slot's smaller side, and the other side follows the ink aspect
 * ratio, so the glyph keeps its proportions. SelfTest checks square fit and centring, a wide-ink
 * case, and the box found on a synthetic 8×8 map.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>0.42.236 (0.42.804): Esencja glyph = refined overlay filling inner().</summary>
    internal static class MagiaPasGlyphFitRules
    {
        /// <summary>Glyph fills 60% of the inner ring diameter.</summary>
        internal const float InkFillOfInner = 0.6f;

        /// <summary>Vertical optical shift of the Esencja glyph inside the ball.</summary>
        internal const float HudOpticalYFrac = 0.03f;

        /// <summary>Max-dim = fill × inner; other axis preserves ink UV aspect.</summary>
        internal static void FitDest(float slotX, float slotY, float slotW, float slotH,
            float inkU0, float inkV0, float inkU1, float inkV1,
            float fillOfInner,
            out float destX, out float destY, out float destW, out float destH)
        {
            var fill = fillOfInner;
            // NaN or a fill below 0.2 reverts to 0.6, and anything above 0.95 is capped, so the
            // fill used always lies between 0.2 and 0.95.
            if (float.IsNaN(fill) || fill < 0.2f)
            {
                fill = InkFillOfInner;
            }
            if (fill > 0.95f)
            {
                fill = 0.95f;
            }
            // slotMax holds the smaller slot side, so the result fits non-square slots. It is
            // floored at 1 so the target size can't reach zero.
            var slotMax = slotW < slotH ? slotW : slotH;
            if (slotMax < 1f)
            {
                slotMax = 1f;
            }
            var targetDim = slotMax * fill;
            var cx = slotX + slotW * 0.5f;
            var cy = slotY + slotH * 0.5f;
            destW = targetDim;
            destH = targetDim;
            // Centres snap to half-pixel steps (Round(c*2)/2) before half the size is subtracted.
            // A 0..100 slot with fill 0.6 gives centre 50, size 60 and origin 20.
            destX = (float)(Math.Round(cx * 2.0) / 2.0 - targetDim * 0.5);
            destY = (float)(Math.Round(cy * 2.0) / 2.0 - targetDim * 0.5);

            var uw = inkU1 - inkU0;
            var vh = inkV1 - inkV0;
            // Empty or inverted UV spans fall back to 1, which keeps the aspect ratio finite and
            // positive.
            if (uw < 0.0001f)
            {
                uw = 1f;
            }
            if (vh < 0.0001f)
            {
                vh = 1f;
            }
            var ar = uw / vh;
            // Within 2% of square the box stays square. Wider ink shrinks the height (UV span 0.8
            // × 0.4 gives ar 2, so a target of 60 becomes 60 × 30), taller ink shrinks the width,
            // and only the changed axis is re-centred.
            if (ar > 1.02f)
            {
                destH = targetDim / ar;
                destY = (float)(Math.Round(cy * 2.0) / 2.0 - destH * 0.5);
            }
            else if (ar < 0.98f)
            {
                destW = targetDim * ar;
                destX = (float)(Math.Round(cx * 2.0) / 2.0 - destW * 0.5);
            }
        }

        internal static bool InkUvFromAlpha(byte[] a, int n, int threshold,
            out float u0, out float v0, out float u1, out float v1)
        {
            u0 = v0 = 0f;
            u1 = v1 = 1f;
            // Outputs start as the full 0..1 box, and every false return leaves them that way. A
            // null map or one shorter than n×n is rejected.
            if (a == null || n <= 0 || a.Length < n * n)
            {
                return false;
            }
            // Minimums start past the last index and maximums before the first, so maxX < minX
            // after the scan means no pixel reached the threshold.
            int minX = n;
            int minY = n;
            int maxX = -1;
            int maxY = -1;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // The map is read row-major, with pixel (x, y) at index y*n + x.
                    if (a[y * n + x] >= threshold)
                    {
                        if (x < minX)
                        {
                            minX = x;
                        }
                        if (y < minY)
                        {
                            minY = y;
                        }
                        if (x > maxX)
                        {
                            maxX = x;
                        }
                        if (y > maxY)
                        {
                            maxY = y;
                        }
                    }
                }
            }
            if (maxX < minX)
            {
                return false;
            }
            // The box grows by one pixel on each side where the map still has room.
            if (minX > 0)
            {
                minX--;
            }
            if (minY > 0)
            {
                minY--;
            }
            if (maxX < n - 1)
            {
                maxX++;
            }
            if (maxY < n - 1)
            {
                maxY++;
            }
            // The max edges use +1 so the UVs cover the whole last pixel. In the self-test, ink at
            // x 3..4, y 2..5 of an 8-pixel map pads to 2..5 and 1..6, giving u 0.25..0.75 and v
            // 0.125..0.875.
            u0 = minX / (float)n;
            u1 = (maxX + 1) / (float)n;
            v0 = minY / (float)n;
            v1 = (maxY + 1) / (float)n;
            return true;
        }

        internal static bool SelfTest(out string detail)
        {
            float x;
            float y;
            float w;
            float h;
            // A 100×100 slot at the origin with square ink must give 60×60 near (20, 20). The 0.51
            // tolerance allows for half-pixel snapping.
            FitDest(0f, 0f, 100f, 100f, 0.2f, 0.2f, 0.8f, 0.8f, InkFillOfInner, out x, out y, out w, out h);
            if (Math.Abs(w - 60f) > 0.01f || Math.Abs(h - 60f) > 0.01f)
            {
                detail = "square fill " + w + "x" + h;
                return false;
            }
            if (Math.Abs(x - 20f) > 0.51f || Math.Abs(y - 20f) > 0.51f)
            {
                detail = "center " + x + "," + y;
                return false;
            }
            FitDest(10f, 10f, 100f, 100f, 0.1f, 0.4f, 0.9f, InkFillOfInner, InkFillOfInner, out x, out y, out w, out h);
            if (w <= h)
            {
                detail = "wide ink should expand W";
                return false;
            }
            const int N = 8;
            var aArr = new byte[N * N];
            for (int py = 2; py <= 5; py++)
            {
                for (int px = 3; px <= 4; px++)
                {
                    aArr[py * N + px] = 200;
                }
            }
            float u0;
            float v0;
            float u1;
            float v1;
            if (!InkUvFromAlpha(aArr, N, 24, out u0, out v0, out u1, out v1))
            {
                detail = "ink empty";
                return false;
            }
            if (u0 >= u1 || v0 >= v1)
            {
                detail = "uv order";
                return false;
            }
            detail = "ok";
            return true;
        }
    }
}
