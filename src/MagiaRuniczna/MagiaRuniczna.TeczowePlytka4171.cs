/*
 * Provides integer helpers for mip chains on byte RGBA arrays: how many levels a size has, the
 * size at each level, and a downsample that keeps the per-channel maximum. VeinsSurviveMaxMips
 * chains MaxMip from level 0 down to 1×1 and reports the first level that turns fully black.
 * SelfTest checks the level counts, requires the three bias constants to be zero, and runs a 4×4
 * image with one coloured texel through two levels. No engine calls are made.
 */
namespace MagiaRuniczna
{
    // Mipmapy płytek liczone filtrem maksimum, żeby cienkie nitki nie znikały na dalszych poziomach.
    internal static class MagiaTeczowePlytka4171Rules
    {
        /// <summary>
        /// SelfTest fails if any of these three biases differs from zero by more than 1e-6.
        /// </summary>
        internal const float AlbBias = 0f;
        internal const float SmoothBias = 0f;
        internal const float EmitBias = 0f;

        /// <summary>
        /// Counts levels including level 0 by halving the larger side until it reaches 1. For
        /// example, 1024 gives 11, 8×2 gives 4, 1 gives 1, and a size below 1 gives 0.
        /// </summary>
        internal static int MipCount(int width, int height)
        {
            int size = width > height ? width : height;
            if (size < 1) return 0;
            int count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Floors at 1, so a level past the end of the chain still has width 1; e.g. 1024 &gt;&gt;
        /// 12 = 0 becomes 1.
        /// </summary>
        internal static int MipSize(int src, int level)
        {
            int size = src >> level;
            return size >= 1 ? size : 1;
        }

        /// <summary>
        /// Each output pixel takes the per-channel maximum of its 2×2 source block (3 wide or tall at
        /// an odd edge), so one bright texel survives downsampling.
        /// </summary>
        internal static void MaxMip(int srcW, int srcH, Rgba[] src, out int dstW, out int dstH, out Rgba[] dst)
        {
            // Sizes below 1 are treated as 1, so the output always has at least one pixel.
            if (srcW < 1) srcW = 1;
            if (srcH < 1) srcH = 1;
            // Halves with the remainder dropped; 5 becomes 2, and 1 stays 1.
            dstW = srcW > 1 ? srcW >> 1 : 1;
            dstH = srcH > 1 ? srcH >> 1 : 1;
            dst = new Rgba[dstW * dstH];
            // A null or too-short source gives an all-zero output of the right size rather than an
            // exception.
            if (src == null || src.Length < srcW * srcH)
            {
                for (int i = 0; i < dst.Length; i++)
                    dst[i] = new Rgba(0, 0, 0, 0);
                return;
            }
            for (int y = 0; y < dstH; y++)
            {
                int y0 = y * 2;
                int y1 = y == dstH - 1 ? srcH - 1 : y0 + 1;
                // The last output row and column reach to the source's last row and column, so an
                // odd size loses no texel and a 1-pixel size reuses its only row and column.
                if (y1 >= srcH) y1 = srcH - 1;
                for (int x = 0; x < dstW; x++)
                {
                    int x0 = x * 2;
                    // For example, srcW 5 gives dstW 2; output column 0 reads source columns 0–1
                    // and column 1 reads columns 2–4.
                    int x1 = x == dstW - 1 ? srcW - 1 : x0 + 1;
                    if (x1 >= srcW) x1 = srcW - 1;
                    // Seeded with the block's top-left texel; passing m three times makes Max4 a
                    // plain pairwise maximum per channel.
                    Rgba m = src[y0 * srcW + x0];
                    for (int sy = y0; sy <= y1; sy++)
                        for (int sx = x0; sx <= x1; sx++)
                            m = Max4(m, m, m, src[sy * srcW + sx]);
                    dst[y * dstW + x] = m;
                }
            }
        }

        private static Rgba Max4(Rgba a, Rgba b, Rgba c, Rgba d)
            => new Rgba(MaxB(MaxB(a.R, b.R), MaxB(c.R, d.R)),
                        MaxB(MaxB(a.G, b.G), MaxB(c.G, d.G)),
                        MaxB(MaxB(a.B, b.B), MaxB(c.B, d.B)),
                        MaxB(MaxB(a.A, b.A), MaxB(c.A, d.A)));

        private static byte MaxB(byte a, byte b) => a < b ? b : a;

        /// <summary>
        /// Alpha is ignored, so a transparent pixel with colour still counts; null or empty input
        /// is black.
        /// </summary>
        internal static bool NotBlack(Rgba[] px)
        {
            if (px == null || px.Length == 0) return false;
            for (int i = 0; i < px.Length; i++)
                if (px[i].R != 0 || px[i].G != 0 || px[i].B != 0) return true;
            return false;
        }

        internal static bool VeinsSurviveMaxMips(Rgba[] mip0, int w, int h, out string why)
        {
            why = "";
            // Needs at least 2×2, so there is at least one level to downsample.
            if (mip0 == null || w < 2 || h < 2)
            {
                why = "brak mip 0";
                return false;
            }
            if (!NotBlack(mip0))
            {
                why = "mip 0 czarny";
                return false;
            }
            Rgba[] cur = mip0;
            int cw = w;
            int ch = h;
            // The count includes level 0, so the loop makes count − 1 downsamples; 4×4 gives 3
            // levels and 2 steps.
            int count = MipCount(w, h);
            for (int level = 1; level < count; level++)
            {
                MaxMip(cw, ch, cur, out int nw, out int nh, out Rgba[] next);
                if (!NotBlack(next))
                {
                    why = "mip " + level + " czarny po maksimum";
                    return false;
                }
                cur = next;
                cw = nw;
                ch = nh;
            }
            why = "wszystkie " + count + " poziomów nieczarne";
            return true;
        }

        internal static bool SelfTest(out string why)
        {
            if (MipCount(1024, 1024) != 11)
            {
                why = "mipCount 1024";
                return false;
            }
            if (MipCount(1, 1) != 1)
            {
                why = "mipCount 1";
                return false;
            }
            if (System.Math.Abs(AlbBias) > 1e-06f || System.Math.Abs(SmoothBias) > 1e-06f || System.Math.Abs(EmitBias) > 1e-06f)
            {
                why = "bias płytek ma być 0";
                return false;
            }

            // A 4×4 opaque black image with index 5, at x 1 and y 1, coloured; that texel falls
            // into output pixel (0, 0) of mip 1.
            var src = new Rgba[16];
            for (int i = 0; i < 16; i++)
                src[i] = new Rgba(0, 0, 0, 255);
            src[5] = new Rgba(255, 40, 200, 255);

            MaxMip(4, 4, src, out int w1, out int h1, out Rgba[] mip1);
            if (w1 != 2 || h1 != 2)
            {
                why = "rozmiar mip 1";
                return false;
            }
            bool found = false;
            byte maxR = 0;
            for (int i = 0; i < mip1.Length; i++)
            {
                if (mip1[i].R > maxR) maxR = mip1[i].R;
                if (mip1[i].R == 255 && mip1[i].B == 200) found = true;
            }
            if (!found || maxR != 255)
            {
                why = "maksimum nie zachowało nitki na mip 1 (" + maxR + ")";
                return false;
            }

            MaxMip(w1, h1, mip1, out int w2, out int h2, out Rgba[] mip2);
            // Mip 2 is 1×1 and must still carry red 255 from the single texel.
            if (w2 != 1 || h2 != 1 || mip2[0].R != 255)
            {
                why = "maksimum na 1×1";
                return false;
            }
            if (!VeinsSurviveMaxMips(src, 4, 4, out string veins))
            {
                why = veins;
                return false;
            }
            why = "mipCount, bias 0, filtr maksimum zachowuje nitki";
            return true;
        }

        internal struct Rgba
        {
            public byte R;
            public byte G;
            public byte B;
            public byte A;

            public Rgba(byte r, byte g, byte b, byte a)
            {
                R = r;
                G = g;
                B = b;
                A = a;
            }
        }
    }
}
