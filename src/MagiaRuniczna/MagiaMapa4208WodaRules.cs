/*
 * Pure rules for the map water: StampHeight gives the height to write for a lake pixel,
 * ShouldRaster decides when to recompute, and SelfTest checks both against fixed examples.
 */
using System;

namespace MagiaRuniczna
{
    // 0.42.208 RiversAndLakes – reguły wody na mapie.
    internal static class MagiaMapa4208WodaRules
    {
        internal const float MapSea = 30f;
        internal const float MinDepth = 1f;
        internal const float MaxDepth = 6f;
        internal const double Every = 15;

        // Dno+głębokość, co najwyżej poziom morza (== woda na mapie).
        internal static float StampHeight(float ground, float level)
        {
            // Example: ground 45 and level 47 give depth 2 and min(45, 28) = 28. Level 60 clamps
            // depth to 6, giving 24. Ground 20 with level 31 clamps to 6, and min(20, 24) keeps
            // 20.
            float depth = level - ground;
            if (depth < MinDepth) depth = MinDepth;
            else if (depth > MaxDepth) depth = MaxDepth;
            return Math.Min(ground, MapSea - depth);
        }

        internal static bool ShouldRaster(int docs, int lastDocs,
            double now, double lastAt)
        {
            // A count of -1, from a failed snapshot, never triggers. Example: count 4 after 3
            // triggers at 15 s but not at 10 s.
            return docs >= 0 && docs != lastDocs && now - lastAt >= Every;
        }

        /// <summary>
        /// Stops at the first failing group and gives its short reason in why.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = null;
            if (!(StampHeight(45f, 47f) < MapSea)
                || StampHeight(45f, 47f) != 28f
                || StampHeight(45f, 45.2f) != 29f
                || StampHeight(45f, 60f) != 24f
                || StampHeight(20f, 31f) != 20f)
            { why = "wysokość wody"; return false; }
            if (!ShouldRaster(3, -1, 0, -1e9)
                || ShouldRaster(3, 3, 100, 0) || ShouldRaster(4, 3, 10, 0)
                || !ShouldRaster(4, 3, Every, 0) || ShouldRaster(-1, 3, 100, 0))
            { why = "kiedy przeliczać"; return false; }
            why = "woda RiversAndLakes na mapie ×2/×4: piksel jeziora na terasie"
                + " 45 m → 28 m (poniżej morza 30 m = woda na mapie)";
            return true;
        }
    }
}
