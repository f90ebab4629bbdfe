/*
 * Cuts a bowl mesh, given as flat xyz and triangle-index arrays, down to the height of its lip.
 * Keep finds a centre from the lower vertices, takes the lip as the median height of the wall
 * vertices, and keeps only triangles at or under that lip within 0.02. CountAbove reports what
 * still rises above it, and SelfTest checks the cut on a small two-ring bowl with pieces sticking
 * up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Przycinanie siatki misy kociołka do wysokości jej rantu.
    internal static class MagiaKociolekCut411
    {
        /// <summary>Wyznacza rant misy w wysokości i zostawia tylko trójkąty, których wszystkie
        /// wierzchołki leżą nie wyżej niż rant.</summary>
        internal static int[] Keep(float[] xyz, int[] tri, out float rim, out int above)
        {
            rim = 0f; above = 0;
            // At least three vertices and one triangle are needed; every early exit returns null
            // and leaves rim and above at 0.
            if (xyz == null || tri == null || xyz.Length < 9 || tri.Length < 9) return null;
            int n = xyz.Length / 3;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < n; i++) { float y = xyz[i * 3 + 1]; if (y < lo) lo = y; if (y > hi) hi = y; }
            float span = hi - lo;
            // A mesh under 0.02 tall has no bowl to cut.
            if (span < 0.02f) return null;
            // Zbieramy kontur po dnie, nie po całości.
            float slab = lo + span * 0.55f;
            float cx = 0f, cz = 0f; int cn = 0;
            // The centre in x/z comes only from vertices in the lower 55% of the height, so parts
            // rising above the bowl do not pull it aside.
            for (int i = 0; i < n; i++) if (xyz[i * 3 + 1] <= slab) { cx += xyz[i * 3]; cz += xyz[i * 3 + 2]; cn++; }
            if (cn < 8) return null;
            cx /= cn; cz /= cn;
            var radius = new List<float>();
            for (int i = 0; i < n; i++) if (xyz[i * 3 + 1] <= slab) radius.Add(Rad(xyz, i, cx, cz));
            radius.Sort();
            // Uses the radius at the 80th percentile of the sorted lower radii, so a few stray
            // vertices do not set the wall. With cn at least 8 the index stays inside the list;
            // for example, 35 radii give index 28.
            float maxR = radius[(int)(radius.Count * 0.8f)];
            if (maxR < 0.02f) return null;
            // Rant: mediana wysokości wierzchołków leżących przy ścianie.
            var during = new List<float>();
            // Any vertex, not only a lower one, counts as wall once its horizontal distance
            // reaches 72% of that radius.
            for (int i = 0; i < n; i++) if (Rad(xyz, i, cx, cz) >= maxR * 0.72f) during.Add(xyz[i * 3 + 1]);
            if (during.Count < 6) return null;
            during.Sort();
            rim = during[during.Count / 2];
            // Trójkąt zostaje tylko wtedy, gdy żaden jego wierzchołek nie wystaje ponad rant.
            var keep = new List<int>();
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                bool ok = true;
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[i + k];
                    if (v < 0 || v >= n) { ok = false; break; }
                    if (xyz[v * 3 + 1] > rim + 0.02f) { ok = false; break; }
                }
                if (ok) { keep.Add(tri[i]); keep.Add(tri[i + 1]); keep.Add(tri[i + 2]); }
            }
            if (keep.Count < 9) return null;
            int[] outTri = keep.ToArray();
            // Every triangle kept here lies within rim plus 0.02, so this count comes out 0, which
            // SelfTest requires.
            above = CountAbove(xyz, outTri, rim);
            return outTri;
        }

        /// <summary>Liczba różnych wierzchołków użytych w trójkątach, które leżą ponad rantem.</summary>
        internal static int CountAbove(float[] xyz, int[] tri, float rim)
        {
            if (xyz == null || tri == null) return 0;
            var seen = new HashSet<int>(); int above = 0;
            for (int i = 0; i < tri.Length; i++)
            {
                int v = tri[i];
                // Indices with no y in the array are skipped, and the HashSet makes a vertex
                // shared by several triangles count once.
                if (v < 0 || v * 3 + 1 >= xyz.Length) continue;
                if (!seen.Add(v)) continue;
                if (xyz[v * 3 + 1] > rim + 0.02f) above++;
            }
            return above;
        }
        private static float Rad(float[] xyz, int i, float cx, float cz)
        {
            float x = xyz[i * 3] - cx, z = xyz[i * 3 + 2] - cz;
            return (float)Math.Sqrt(x * x + z * z);
        }

        /// <summary>Samosprawdzenie bez Unity: misa z dwóch pierścieni i elementy wystające ponad rant.</summary>
        internal static bool SelfTest(out string why)
        {
            var xyz = new List<float>();
            var tri = new List<int>();
            // Ring returns the index of its first vertex. Band joins two equal rings with two
            // triangles per segment and wraps the last segment back to index 0.
            int Ring(float y, float ringR, int seg)
            {
                int o = xyz.Count / 3;
                for (int i = 0; i < seg; i++)
                {
                    double a = i * Math.PI * 2 / seg;
                    xyz.Add((float)(Math.Cos(a) * ringR)); xyz.Add(y); xyz.Add((float)(Math.Sin(a) * ringR));
                }
                return o;
            }
            void Band(int a, int b, int seg)
            {
                for (int i = 0; i < seg; i++)
                {
                    int j = (i + 1) % seg;
                    tri.Add(a + i); tri.Add(b + i); tri.Add(a + j);
                    tri.Add(a + j); tri.Add(b + i); tri.Add(b + j);
                }
            }
            // The bottom ring sits at height 0.05 with radius 0.22, and the lip ring at 0.42 with
            // radius 0.4, with sixteen vertices each.
            int bottom = Ring(0.05f, 0.22f, 16), rim = Ring(0.42f, 0.4f, 16);
            Band(bottom, rim, 16);
            // Trójkąt z wierzchołkiem wysoko ponad rantem.
            int s = xyz.Count / 3;
            xyz.Add(-0.4f); xyz.Add(0.42f); xyz.Add(0f);
            xyz.Add(0f); xyz.Add(0.95f); xyz.Add(0f);
            xyz.Add(0.4f); xyz.Add(0.42f); xyz.Add(0f);
            tri.Add(s); tri.Add(s + 1); tri.Add(s + 2);
            // Piramida powyżej rantu.
            int p = xyz.Count / 3;
            xyz.Add(0.4f); xyz.Add(0.42f); xyz.Add(0f);
            xyz.Add(0.4f); xyz.Add(0.6f); xyz.Add(0.02f);
            xyz.Add(0.38f); xyz.Add(0.6f); xyz.Add(-0.02f);
            tri.Add(p); tri.Add(p + 1); tri.Add(p + 2);
            // Iglica prosto w górę.
            int t = xyz.Count / 3;
            xyz.Add(0f); xyz.Add(0.95f); xyz.Add(0f);
            xyz.Add(0.02f); xyz.Add(0.7f); xyz.Add(0f);
            xyz.Add(-0.02f); xyz.Add(0.55f); xyz.Add(0f);
            tri.Add(t); tri.Add(t + 1); tri.Add(t + 2);
            // Traced: the heights span 0.05 to 0.95, so the lower slab ends at 0.545. The wall
            // holds the 16 lip vertices, three extras at 0.42 and two pyramid vertices at 0.6, so
            // the median rim is 0.42. Every added triangle has a vertex above 0.44 and is dropped.
            var keep = Keep(xyz.ToArray(), tri.ToArray(), out float r, out int above);
            if (keep == null) { why = "cięcie nie zwróciło siatki"; return false; }
            if (above != 0) { why = "nad rantem zostało " + above; return false; }
            if (r < 0.4f || r > 0.5f) { why = "rant " + r.ToString("0.00") + " nie jest wargą"; return false; }
            for (int i = 0; i < keep.Length; i++) if (xyz[keep[i] * 3 + 1] > r + 0.02f) { why = "został wierzchołek na " + xyz[keep[i] * 3 + 1].ToString("0.00"); return false; }
            why = "rant " + r.ToString("0.00") + ", nad nim " + above;
            return true;
        }
    }
}
