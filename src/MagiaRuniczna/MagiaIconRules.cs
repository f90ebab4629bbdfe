using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czyste reguły ikon ekwipunku: bez Unity.
    /// </summary>
    internal static class MagiaIconRules
    {
        /// <summary>Proporcja obwiedni ikony amuletu.</summary>
        internal const float AmuletAspect = 0.474f;

        /// <summary>Proporcja obwiedni ikony wisiora.</summary>
        internal const float PendantAspect = 0.472f;

        /// <summary>Dopuszczalne względne odchylenie od proporcji.</summary>
        internal const float AspectTol = 0.05f;

        /// <summary>Proporcja obwiedni ikony naszyjnika z żelaza.</summary>
        internal const float IronAspect = 0.383f;

        /// <summary>Bok ikon z zasobów (amulet, wisior, naszyjnik).</summary>
        internal const int AssetIconSide = 256;

        /// <summary>Bok ikony ołtarza (128).</summary>
        internal const int AltarIconSide = 128;

        /// <summary>Najmniejsze wypełnienie obwiedni ikony z zasobów.</summary>
        internal const float AssetMinFill = 0.30f;

        /// <summary>Największe wypełnienie obwiedni ikony z zasobów.</summary>
        internal const float AssetMaxFill = 0.78f;

        /// <summary>
        /// Box bounds hold their empty values (X0=W, Y0=H, X1=Y1=-1) until Any is true.
        /// </summary>
        internal struct Stats
        {
            public int W, H;
            public int X0, Y0, X1, Y1;
            public float CenterSolid;
            public int CornerAlphaMax;

            /// <summary>Solid pixels in the bounding box / box area.</summary>
            public float Fill;

            /// <summary>Fraction of translucent pixels (alpha 9..246) in the mask.</summary>
            public float SoftEdge;

            /// <summary>Width to height of the bounding box.</summary>
            public float BoxAspect;

            public bool Any;
        }

        /// <summary>
        /// Pixels with alpha 8 or less count as background; alpha 128 or more counts as solid for
        /// Fill and CenterSolid.
        /// </summary>
        internal static Stats Measure(byte[] rgba, int w, int h)
        {
            var s = new Stats { W = w, H = h, X0 = w, Y0 = h, X1 = -1, Y1 = -1 };
            // A null, undersized or short buffer returns the empty stats with Any false.
            if (rgba == null || w < 1 || h < 1 || rgba.Length < w * h * 4) return s;
            int mask = 0, soft = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int a = rgba[(y * w + x) * 4 + 3];
                    if (a <= 8) continue;
                    if (x < s.X0) s.X0 = x;
                    if (x > s.X1) s.X1 = x;
                    if (y < s.Y0) s.Y0 = y;
                    if (y > s.Y1) s.Y1 = y;
                    mask++;
                    // Alpha 9..246 counts as soft, so antialiased edges add to SoftEdge.
                    if (a < 247) soft++;
                }
            // No pixel above alpha 8 means the image is fully transparent, and Fill, aspect and
            // centre stay zero.
            if (s.X1 < 0) return s;
            s.Any = true;
            int bw = s.X1 - s.X0 + 1, bh = s.Y1 - s.Y0 + 1;
            for (int y = s.Y0; y <= s.Y1; y++)
                for (int x = s.X0; x <= s.X1; x++)
                {
                    if (rgba[(y * w + x) * 4 + 3] >= 128) s.Fill++;
                }
            s.Fill /= (float)(bw * bh);
            s.SoftEdge = mask > 0 ? (float)soft / mask : 0f;
            s.BoxAspect = (float)bw / bh;
            // The centre square has half-side max(2, w/16), so 16 px for a 256 icon and a 33x33
            // sample.
            int c = Math.Max(2, w / 16);
            int ins = 0, all = 0;
            for (int y = h / 2 - c; y <= h / 2 + c; y++)
                for (int x = w / 2 - c; x <= w / 2 + c; x++)
                {
                    // Skips samples outside the image so tiny images never index out of range.
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    if (rgba[(y * w + x) * 4 + 3] >= 128) ins++;
                    all++;
                }
            s.CenterSolid = all > 0 ? (float)ins / all : 0f;
            // Corner squares are max(2, w/16) wide; a 128 icon checks four 8x8 corners.
            int k = Math.Max(2, w / 16);
            int cornerMax = 0;
            for (int q = 0; q < 4; q++)
            {
                // Bit 0 of q picks the left or right corner and bit 1 picks the top or bottom.
                int qx = (q & 1) == 0 ? 0 : w - k, qy = (q & 2) == 0 ? 0 : h - k;
                for (int y = qy; y < qy + k; y++)
                    for (int x = qx; x < qx + k; x++)
                        cornerMax = Math.Max(cornerMax, (int)rgba[(y * w + x) * 4 + 3]);
            }
            s.CornerAlphaMax = cornerMax;
            return s;
        }

        /// <summary>Reguła ikony: kwadratowy RGBA, minimalny rozmiar, przezroczyste rogi, środek zajęty,
        /// obwiednia z dala od krawędzi, dość duża i wyśrodkowana, wypełnienie minFill..maxFill, ostra krawędź.
        /// Returns "" for an icon that passes; otherwise the reason.</summary>
        internal static string Check(byte[] rgba, int w, int h, int minSide, float minFill, float maxFill, bool centerSolid)
        {
            if (rgba == null) return "brak obrazu";
            // Dimensions are checked before the buffer length, so a wrong shape reports its size
            // instead.
            if (w != h) return "ikona nie jest kwadratowa (" + w + " x " + h + ") – skaluje się i rozciąga w slocie";
            if (w < minSide) return "ikona za mała (" + w + " px, trzeba co najmniej " + minSide + ")";
            if (rgba.Length != w * h * 4) return "zły rozmiar bufora " + rgba.Length;
            var s = Measure(rgba, w, h);
            if (!s.Any) return "ikona całkowicie przezroczysta";
            if (s.CornerAlphaMax > 0) return "tło nie jest przezroczyste (alfa w rogu " + s.CornerAlphaMax + ")";
            if (centerSolid && s.CenterSolid < 0.7f) return "środek ikony pusty (zajęte " + (s.CenterSolid * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% kwadratu w środku)";
            // A one-pixel transparent margin is required on every side, so a box touching the edge
            // counts as clipped.
            if (s.X0 < 1 || s.Y0 < 1 || s.X1 > w - 2 || s.Y1 > h - 2)
                return "obwiednia przycięta przez krawędź obrazu (" + s.X0 + "," + s.Y0 + ")-(" + s.X1 + "," + s.Y1 + ")";
            int bw = s.X1 - s.X0 + 1, bh = s.Y1 - s.Y0 + 1;
            // The longer box side must reach 70% of the canvas, so at least 179.2 px on a 256
            // icon.
            if (Math.Max(bw, bh) < w * 0.7f) return "ikona za mała w płótnie (" + bw + " x " + bh + " z " + w + ")";
            // cx and cy are twice the box centre plus one; a box at 10..245 gives 256, exactly the
            // canvas centre.
            float cx = s.X0 + s.X1 + 1, cy = s.Y0 + s.Y1 + 1;
            if (Math.Abs(cx * 0.5f - w * 0.5f) > w * 0.10f || Math.Abs(cy * 0.5f - h * 0.5f) > h * 0.10f)
                return "ikona niewyśrodkowana";
            if (s.Fill < minFill || s.Fill > maxFill)
                return "wypełnienie obwiedni " + s.Fill.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " poza " + minFill.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ".." + maxFill.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " (plama albo pusta ramka)";
            // More than 16% translucent mask pixels counts as a blurred icon.
            if (s.SoftEdge > 0.16f)
                return "rozmyta krawędź: " + (s.SoftEdge * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% pikseli półprzezroczystych (ikona rozlana)";
            return "";
        }

        /// <summary>Rozmiar obszaru do odczytania ze sprite'a: cały rect albo rect przycięty do obwiedni.</summary>
        internal static void SpriteTextureRectSize(
            bool fullRect, int rectW, int rectH, int boxW, int boxH,
            out int w, out int h)
        {
            if (fullRect)
            {
                w = rectW;
                h = rectH;
                return;
            }
            // A cropped read is capped by the rect, so a box larger than the rect never reads
            // outside it.
            w = Math.Min(rectW, boxW);
            h = Math.Min(rectH, boxH);
        }

        /// <summary>Czy ikona ze znakiem byłaby rozciągnięta: skala rect do źródła w obu osiach.
        /// Returns true if either axis differs.</summary>
        internal static bool BadgeStretched(int rectW, int rectH, int srcW, int srcH, out float scaleX, out float scaleY)
        {
            // A zero source size gives scale 0 rather than dividing by zero.
            scaleX = srcW > 0 ? (float)rectW / srcW : 0f;
            scaleY = srcH > 0 ? (float)rectH / srcH : 0f;
            return srcW != rectW || srcH != rectH;
        }

        /// <summary>Proporcje obwiedni względem oczekiwanych, z dopuszczalnym względnym odchyleniem.</summary>
        internal static string CheckAspect(byte[] rgba, int w, int h, float expectedAspect, float tolRel)
        {
            var s = Measure(rgba, w, h);
            if (!s.Any) return "ikona całkowicie przezroczysta";
            // The deviation is relative to the expected aspect, floored at 0.01; 0.45 against
            // 0.474 gives about 5.1%, just over AspectTol.
            float ar = Math.Abs(s.BoxAspect - expectedAspect) / Math.Max(0.01f, expectedAspect);
            // The negated form also rejects a NaN deviation.
            if (!(ar <= tolRel))
                return "proporcje obwiedni " + s.BoxAspect.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                    + " zamiast " + expectedAspect.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                    + " (zniekształcenie " + (ar * 100f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%)";
            return "";
        }
    }

    /// <summary>
    /// Reguły cache'u ikon.
    /// </summary>
    internal static class MagiaIconRules604
    {
        /// <summary>Największa liczba prób na obiekt.</summary>
        internal const int MaxTries = 3;

        /// <summary>Najmniejszy udział kryjących pikseli, aby uznać ikonę za gotową.</summary>
        internal const float MinOpaqueFrac = 0.01f;

        /// <summary>Odznakę wolno wypiec tylko poza renderem GUI.</summary>
        internal static bool CanBakeNow(bool inGui)
        {
            return !inGui;
        }

        /// <summary>Czy obraz bazowy ma dość kryjących pikseli.</summary>
        internal static bool BaseOk(int opaque, int total)
        {
            // Needs at least 1% opaque pixels and never fewer than one; 256x256 gives 656.
            return total > 0 && opaque >= Math.Max(1, (int)Math.Ceiling(total * MinOpaqueFrac));
        }

        /// <summary>Czy wolno spróbować ponownie.</summary>
        internal static bool MayRetry(int tries)
        {
            return tries < MaxTries;
        }

        /// <summary>Ikona trafia do ekwipunku, gdy przedmiot można dodać.</summary>
        internal static bool ToInventory(bool canAdd)
        {
            return canAdd;
        }
    }
}
