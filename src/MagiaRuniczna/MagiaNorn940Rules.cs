using System;

namespace MagiaRuniczna
{
    // 0.40.940: zderzacze stołu Norn (schodek pudeł zamiast kapsuły) i osiadanie stołu na terenie.
    internal static class MagiaNorn940Rules
    {
        internal const string KSettle = "StolNornOsiadaV1";

        // Każde pudło: środek w pionie, szerokość (X i Z), wysokość. Granice stykają się,
        // od ziemi (0) do blatu (1,12 m).
        internal static readonly float[][] TableBoxes =
        {
            new[] { 0.09f, 2.9f, 0.18f },   // cokół 0 – 0,18
            new[] { 0.53f, 1.5f, 0.70f },   // noga 0,18 – 0,88
            new[] { 1.00f, 2.7f, 0.24f },   // blat 0,88 – 1,12
        };

        /// <summary>Najniższy punkt zderzaczy (0 = nic pod ziemią).</summary>
        internal static float LowestCollider()
        {
            float low = float.MaxValue;
            foreach (var b in TableBoxes) low = Math.Min(low, b[0] - b[2] * 0.5f);
            return low == float.MaxValue ? 0f : low;
        }

        internal const float Tolerance = 0.25f, MaxGap = 20f, FloorSnap = 0.05f;

        /// <summary>
        /// y: the table's height, ground: the terrain under it, beam: the top of a structure
        /// under the table (below 0 or NaN = none). Settles on the higher of terrain and a
        /// structure above the terrain, only from 0.25 to 20 m up; a table standing on a floor
        /// (within 0.05 m) stays. gap is the height above that support.
        /// </summary>
        internal static bool ShouldSettle(float y, float ground, float beam, out float target, out float gap)
        {
            target = y; gap = 0f;
            if (float.IsNaN(y) || float.IsNaN(ground) || float.IsNaN(beam) || float.IsInfinity(y) || float.IsInfinity(ground)) return false;
            // beam is the distance from the table down to the structure's top.
            float support = ground;
            if (beam >= 0f)
            {
                float floor = y - beam;
                if (floor > ground) support = floor;
            }
            gap = y - support;
            if (gap <= FloorSnap && support > ground) return false;   // stoi na podłodze
            if (gap <= Tolerance || gap > MaxGap) return false;
            target = support;
            return true;
        }
    }
}
