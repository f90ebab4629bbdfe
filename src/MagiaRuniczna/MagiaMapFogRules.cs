using System.Collections;

namespace MagiaRuniczna
{
    /// <summary>
    /// Mgła mapy kręgów: odkrycie własne i cudze łączone w jedną maskę, krawędź odkrycia
    /// podgryzana o kilka pikseli, żeby mgła nie odsłaniała terenu aż po sam brzeg.
    /// </summary>
    internal static class MagiaMapFogRules
    {
        internal const byte AlphaFull = 255, AlphaSoft = 200;

        /// <summary>true = odkryte (własne albo cudze). Indeksy poza tablicą = nieodkryte.</summary>
        internal static bool[] Merge(BitArray ex, BitArray ot, int size)
        {
            int n = size > 0 ? size * size : 0;
            var m = new bool[n];
            for (int i = 0; i < n; i++)
                m[i] = (ex != null && i < ex.Length && ex[i]) || (ot != null && i < ot.Length && ot[i]);
            return m;
        }

        /// <summary>Zwęża odkryte pole o <paramref name="px"/> (kwadrat 2px+1); krawędź mapy = mgła.</summary>
        internal static bool[] Erode(bool[] mask, int size, int px)
        {
            if (mask == null) return null;
            var outM = (bool[])mask.Clone();
            if (px <= 0 || size <= 0 || mask.Length < size * size) return outM;
            // Two passes of a sliding window count: a cell stays seen only if its whole row span,
            // then its whole column span, is seen.
            var rows = new bool[size * size];
            for (int y = 0; y < size; y++)
            {
                int run = 0;
                for (int x = -px; x < size; x++)
                {
                    int add = x + px;
                    if (add < size && mask[y * size + add]) run++;
                    int rem = x - px - 1;
                    if (rem >= 0 && mask[y * size + rem]) run--;
                    if (x >= 0) rows[y * size + x] = run == 2 * px + 1;
                }
            }
            for (int x = 0; x < size; x++)
            {
                int run = 0;
                for (int y = -px; y < size; y++)
                {
                    int add = y + px;
                    if (add < size && rows[add * size + x]) run++;
                    int rem = y - px - 1;
                    if (rem >= 0 && rows[rem * size + x]) run--;
                    if (y >= 0) outM[y * size + x] = run == 2 * px + 1;
                }
            }
            return outM;
        }

        internal static byte FogAlpha(bool full) { return full ? AlphaFull : AlphaSoft; }
    }
}
