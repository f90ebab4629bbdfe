/*
 * Decides whether the Norn table's effects and map may run, from the player's distance and whether
 * the panel is open, and gives a banded alpha for the map's water sheen. MagiaNorn949Grid buckets
 * building points into square cells so Dist scans only the 3×3 block around a query. SelfTest
 * checks the grid against a brute-force nearest search and checks the thresholds, reporting the
 * first failure in why.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // 0.40.949: siatka budowli mapy Norn, efekty stołu tylko przy graczu, połysk wody na mapie.
    internal static class MagiaRules949
    {
        internal const float FxNear = 15f;

        /// <summary>Efekty stołu: gracz w 15 m albo panel otwarty.</summary>
        internal static bool NornFxNear(float dx, float dy, float dz, bool panelOpen)
        {
            if (panelOpen) return true;
            // Squared distance avoids a square root, and a NaN component makes the check false;
            // for example, (10, 2, 5) gives 129 ≤ 225, so effects run, while (15, 1, 0) gives 226,
            // so they do not.
            float d2 = dx * dx + dy * dy + dz * dz;
            return !float.IsNaN(d2) && d2 <= FxNear * FxNear;
        }

        /// <summary>Mapa pracuje tylko przy otwartym panelu i graczu w zasięgu stołu.</summary>
        internal static bool MapMayWork(bool panelOpen, float dist)
        {
            return panelOpen && !float.IsNaN(dist) && dist <= FxNear;
        }

        /// <summary>Alfa połysku wody: łagodne pasy fal, 70–130.</summary>
        internal static byte WaterSheenAlpha(int x, int y)
        {
            // The weights 0.6 and 0.4 sum to 1, so w stays in −1..1 and the alpha stays in
            // 70..130; at (0, 0) both sines are 0, giving 100.
            double w = Math.Sin(x * 0.37 + y * 0.21) * 0.6 + Math.Sin(x * 0.11 - y * 0.43) * 0.4;
            return (byte)(100 + Math.Round(30 * w));
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            // A fixed seed makes every run use the same 300 points and 2000 probes; probes reach
            // 10 past the points' range, so empty edge cells get tested too.
            var rnd = new Random(949);
            var grid = new MagiaNorn949Grid(2f);
            var xs = new List<float>(); var zs = new List<float>();
            for (int i = 0; i < 300; i++)
            {
                float x = (float)(rnd.NextDouble() * 200 - 100), z = (float)(rnd.NextDouble() * 200 - 100);
                xs.Add(x); zs.Add(z); grid.Add(x, z);
            }
            for (int k = 0; k < 2000; k++)
            {
                float px = (float)(rnd.NextDouble() * 220 - 110), pz = (float)(rnd.NextDouble() * 220 - 110);
                float brute = float.MaxValue;
                for (int i = 0; i < xs.Count; i++)
                    brute = Math.Min(brute, (float)Math.Sqrt((xs[i] - px) * (xs[i] - px) + (zs[i] - pz) * (zs[i] - pz)));
                float g = grid.Dist(px, pz);
                // Within one cell (2), the true nearest point lies in the 3×3 block, so the grid
                // must match it exactly. Beyond that, the grid may miss the nearest point but must
                // never report under 2.
                if (brute <= 2f && Math.Abs(g - brute) > 1e-4f) { why = "siatka ≠ brute przy " + px.ToString("0.0") + "," + pz.ToString("0.0"); return false; }
                if (brute > 2f && g < 2f) { why = "siatka za blisko"; return false; }
            }
            if (new MagiaNorn949Grid(2f).Dist(0f, 0f) < 2f) { why = "pusta siatka"; return false; }
            if (!NornFxNear(10f, 2f, 5f, false) || NornFxNear(15f, 1f, 0f, false) || !NornFxNear(100f, 0f, 0f, true)
                || NornFxNear(float.NaN, 0f, 0f, false)) { why = "progi efektów 15 m"; return false; }
            if (MapMayWork(false, 0f) || !MapMayWork(true, 3f) || MapMayWork(true, 16f)) { why = "praca mapy"; return false; }
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                { byte a = WaterSheenAlpha(x, y); if (a < 70 || a > 130) { why = "alfa wody"; return false; } }
            return true;
        }
    }

    /// <summary>
    /// Siatka haszowa punktów budowli: Dist daje dokładną odległość do najbliższej, gdy leży
    /// w zasięgu komórki; dalej 99.
    /// </summary>
    internal sealed class MagiaNorn949Grid
    {
        private readonly float _cell;
        private readonly Dictionary<long, List<float>> _cells = new Dictionary<long, List<float>>();

        internal MagiaNorn949Grid(float cell) { _cell = cell > 0.01f ? cell : 1f; }

        internal int Count { get; private set; }

        /// <summary>
        /// Cell x fills the high 32 bits and cell z, zero-extended as uint, the low 32, so every
        /// int pair, negatives included, gets its own key.
        /// </summary>
        private static long Key(int gx, int gz) { return ((long)gx << 32) ^ (uint)gz; }

        internal void Add(float x, float z)
        {
            if (float.IsNaN(x) || float.IsNaN(z)) return;
            // Floor rather than truncation, so x = −0.5 lands in cell −1, not in cell 0 with +0.5.
            long k = Key((int)Math.Floor(x / _cell), (int)Math.Floor(z / _cell));
            if (!_cells.TryGetValue(k, out var l)) _cells[k] = l = new List<float>(4);
            l.Add(x); l.Add(z);
            Count++;
        }

        internal float Dist(float x, float z)
        {
            // Both an empty grid and a 3×3 block with no points give 99, meaning far away.
            if (Count == 0) return 99f;
            int gx = (int)Math.Floor(x / _cell), gz = (int)Math.Floor(z / _cell);
            float best = float.MaxValue;
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                {
                    if (!_cells.TryGetValue(Key(gx + i, gz + j), out var l)) continue;
                    for (int p = 0; p + 1 < l.Count; p += 2)
                    {
                        float dx = l[p] - x, dz = l[p + 1] - z, d = dx * dx + dz * dz;
                        if (d < best) best = d;
                    }
                }
            // Sąsiednie komórki obejmują każdy punkt bliższy niż jedna komórka.
            if (best == float.MaxValue) return 99f;
            float r = (float)Math.Sqrt(best);
            // A found point is a real building, so r is never below the true nearest distance, and
            // it is exact when within one cell.
            return r <= _cell ? r : Math.Max(r, _cell);
        }
    }
}
