/*
 * Renders a square explored-map image. Compose walks an n×n grid and paints unseen cells a flat
 * fog colour. For each seen cell it passes the biome colour, optional mask bytes, and the heights
 * of the cell and its four neighbours to Shade, which returns either a water colour or a slope-lit
 * land colour. Heights arrive as IEEE 754 half-precision bits and are decoded through a table that
 * HalfTable builds once from HalfToFloat and keeps in a static field. ScaleText formats a distance
 * for a scale label.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    internal static class MagiaMapTerrainRules
    {
        /// <summary>
        /// Heights below this are drawn as water, and Shade measures water depth as a fraction of
        /// it.
        /// </summary>
        internal const float WaterLevel = 30f;
        internal const byte FogR = 40, FogG = 40, FogB = 44;
        private static float[] s_half;

        /// <summary>
        /// Decodes half-precision bits: 1 sign bit, 5 exponent bits with bias 15 and 10 mantissa
        /// bits. For example, 0x3C00 has exponent 15 and mantissa 0, which gives 1.0.
        /// </summary>
        internal static float HalfToFloat(ushort h)
        {
            int sign = h >> 15 & 1, expBits = h >> 10 & 31, mant = h & 1023;
            float value;
            if (expBits == 0)
            {
                // Exponent 0 means zero or a subnormal: the mantissa is scaled by 2^-24 with no
                // implicit leading 1.
                value = mant * 5.9604645E-08f;
            }
            else if (expBits == 31)
            {
                // An all-ones exponent gives infinity when the mantissa is zero and NaN otherwise.
                value = mant == 0 ? float.PositiveInfinity : float.NaN;
            }
            else
            {
                value = (float)((1d + mant / 1024d) * Math.Pow(2d, expBits - 15));
            }

            return sign == 1 ? -value : value;
        }

        internal static float[] HalfTable()
        {
            // Once the table is built it is returned as is; the first call pays for 65536 decodes.
            float[] t = s_half;
            if (t != null)
            {
                return t;
            }

            t = new float[65536];
            for (int i = 0; i < 65536; i++)
            {
                t[i] = HalfToFloat((ushort)i);
            }

            s_half = t;
            return t;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// Only the land branch uses br, bg, bb, forest and the neighbour heights, and only the
        /// water branch uses ashSea.
        /// </summary>
        internal static void Shade(byte br, byte bg, byte bb, byte forest, byte ashSea, float h, float hW, float hE, float hS, float hN, float pixelSize, out byte r, out byte g, out byte b)
        {
            float fr, fg, fb;
            if (h < WaterLevel)
            {
                // Depth is 0 at the waterline and 1 at height 0 or below. For example, h=15 gives
                // 0.5, so red becomes 96-31=65 before the ash blend.
                float depth = Clamp((WaterLevel - h) / WaterLevel, 0f, 1f);
                fr = 96f + -62f * depth;
                fg = 160f + -94f * depth;
                fb = 190f + -82f * depth;
                // ashSea blends linearly toward a fixed colour: 0 keeps the water colour and 255
                // replaces it.
                float ash = ashSea / 255f;
                fr += (70f - fr) * ash;
                fg += (WaterLevel - fg) * ash;
                fb += (28f - fb) * ash;
            }
            else
            {
                // A non-positive pixel size falls back to 10, so the gradient never divides by
                // zero.
                float px = pixelSize > 0f ? pixelSize : 10f;
                float gx = (hE - hW) / (2f * px), gz = (hN - hS) / (2f * px);
                // Ground rising eastward or falling northward gets brighter. For example, hE-hW=14
                // with px=10 gives gx=0.7 and light≈1.35, and the clamp holds the factor to
                // 0.6–1.4.
                float light = Clamp(1f + 0.7f * ((gx - gz) * 0.7071f), 0.6f, 1.4f);
                float forestDim = forest > 127 ? 0.85f : 1f;
                fr = br * forestDim * light;
                fg = bg * forestDim * light;
                fb = bb * forestDim * light;
                // Land with any neighbour below water level is scaled to 75% and offset, which
                // marks the shoreline.
                if (hW < WaterLevel || hE < WaterLevel || hS < WaterLevel || hN < WaterLevel)
                {
                    fr = fr * 0.75f + 7.5f;
                    fg = fg * 0.75f + 11.25f;
                    fb = fb * 0.75f + 10f;
                }
            }

            // Each channel is clamped to 0–255 and then rounded half up before the byte cast.
            r = (byte)((fr < 0f ? 0f : (fr > 255f ? 255f : fr)) + 0.5f);
            g = (byte)((fg < 0f ? 0f : (fg > 255f ? 255f : fg)) + 0.5f);
            b = (byte)((fb < 0f ? 0f : (fb > 255f ? 255f : fb)) + 0.5f);
        }

        /// <summary>
        /// Returns -1 if a required array is null, n is not positive, or any array length does not
        /// match n² cells (×4 for RGBA buffers). Otherwise it fills every pixel and returns the
        /// number of seen cells.
        /// </summary>
        internal static int Compose(byte[] outRgba, int n, bool[] seen, byte[] biome, byte[] mask, ushort[] height, float pixelSize, byte fogA)
        {
            if (outRgba == null || seen == null || biome == null || height == null || n <= 0)
            {
                return -1;
            }

            // The product is computed in long so that a large n cannot wrap the expected sizes.
            long longCount = (long)n * n;
            if (outRgba.Length != longCount * 4L || seen.Length != longCount || biome.Length != longCount * 4L ||
                height.Length != longCount || mask != null && mask.Length != longCount * 4L)
            {
                return -1;
            }

            int shaded = 0;
            float[] half = HalfTable();
            for (int pz = 0; pz < n; pz++)
            {
                // At the grid edges the neighbour rows fall back to the current row, so border
                // cells compare against themselves and get zero slope on that axis.
                int row = pz * n, rowSouth = pz > 0 ? row - n : row, rowNorth = pz < n - 1 ? row + n : row;
                for (int px = 0; px < n; px++)
                {
                    int index = row + px;
                    int o = index * 4;
                    if (!seen[index])
                    {
                        outRgba[o] = FogR;
                        outRgba[o + 1] = FogG;
                        outRgba[o + 2] = FogB;
                        outRgba[o + 3] = fogA;
                        continue;
                    }

                    int iw = px > 0 ? index - 1 : index, ie = px < n - 1 ? index + 1 : index;
                    int in_ = rowNorth + px, is_ = rowSouth + px;
                    float h = half[height[index]];
                    // An unseen neighbour takes the centre height, so fog borders add neither
                    // slope nor shore darkening.
                    float hWest = seen[iw] ? half[height[iw]] : h, hEast = seen[ie] ? half[height[ie]] : h;
                    float hSouth = seen[is_] ? half[height[is_]] : h, hNorth = seen[in_] ? half[height[in_]] : h;
                    byte r, g, bb;
                    // Mask channel 0 drives the forest test and channel 2 the ash tint; without a
                    // mask both are 0.
                    Shade(biome[o], biome[o + 1], biome[o + 2], mask != null ? mask[o] : (byte)0,
                        mask != null ? mask[o + 2] : (byte)0, h, hWest, hEast, hSouth, hNorth, pixelSize, out r, out g, out bb);
                    outRgba[o] = r;
                    outRgba[o + 1] = g;
                    outRgba[o + 2] = bb;
                    outRgba[o + 3] = 255;
                    shaded++;
                }
            }

            return shaded;
        }

        /// <summary>
        /// From 1000 upward the value is shown in km with an optional decimal, so 1500 gives "1.5
        /// km". Below that it is rounded to whole metres, so 999.6 prints "1000 m".
        /// </summary>
        internal static string ScaleText(float meters)
        {
            return meters >= 1000f
                ? (meters / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + " km"
                : Math.Round(meters).ToString("0", CultureInfo.InvariantCulture) + " m";
        }
    }
}
