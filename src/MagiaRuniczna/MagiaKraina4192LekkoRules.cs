/*
 * Pure helpers for spreading zone loading over frames. Ring orders zone offsets nearest-first, and
 * Key packs the seed and zone coordinates into one long. GridBox sizes a padded grid around
 * decorations, while More, PoseShare and Far decide each frame how much work to do and which zones
 * to drop. Budget and Ahead clamp the tunable values these helpers receive, and Stat accumulates
 * timing samples. SelfTest runs the helpers on fixed cases and reports the first mismatch through
 * its out string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // 15c38 – budżet klatki, kolejność stref, zapas siatki i pomiary.
    internal static class MagiaKraina4192LekkoRules
    {
        internal const string Section = "15c - Świat – płynność doczytywania (lokalne)";
        internal const string KOn = "KrainaLekkieStrefyV1";
        internal const string KBudget = "KrainaBudzetKlatkiMsV1";
        internal const string KAhead = "KrainaWyprzedzenieStrefV1";
        internal const bool DefOn = true;
        internal const float DefBudgetMs = 3f;
        internal const int DefAhead = 3;
        /// <summary>
        /// More keeps working until at least this many items are done in a frame, however long they
        /// took.
        /// </summary>
        internal const int MinPerFrame = 4;
        internal const int MaxCached = 160;
        /// <summary>
        /// Far drops zones lying farther than the look-ahead plus this many zones.
        /// </summary>
        internal const int DropBeyond = 3;
        internal const double PrefetchEvery = 0.5;
        internal const double PrewarmEvery = 0.35;
        /// <summary>
        /// Inner and GridBox treat a zone as a square this many units wide, so ±32 around its
        /// centre.
        /// </summary>
        internal const int ZoneSize = 64;
        /// <summary>
        /// GridBox pads the decoration bounds by GridMargin on each side and caps the grid at
        /// GridMax / 2 = 80 units either way from the centre.
        /// </summary>
        internal const int GridMargin = 24;
        internal const int GridMax = 160;
        internal const double PrewarmNear = 700.0;

        internal static float Budget(float ms)
        {
            // NaN would pass straight through Math.Min and Math.Max, so it is mapped to the
            // default first; everything else is clamped to 0.5–50 ms, infinities included.
            return float.IsNaN(ms) ? DefBudgetMs : Math.Max(0.5f, Math.Min(50f, ms));
        }

        internal static int Ahead(int n)
        {
            // Look-ahead is kept to 1–6 zones: 0 becomes 1 and 9 becomes 6.
            return Math.Max(1, Math.Min(6, n));
        }

        internal static long Key(int seed, int zx, int zz)
        {
            // The seed fills the upper 32 bits and each zone coordinate contributes only its low
            // 16 bits, so negatives are masked: Key(1,-1,0) sets bits 16–31 while Key(1,0,-1) sets
            // bits 0–15, and coordinates that agree in their low 16 bits give the same key.
            return ((long)seed << 32) ^ (((long)(zx & 0xffff)) << 16) ^ (zz & 0xffff);
        }

        /// <summary>
        /// Fills outDxDz with flattened dx, dz pairs for every offset of the (2r+1)² square,
        /// nearest first; r = 3 gives 49 pairs (98 ints), starting 0,0 then 0,-1, -1,0, 1,0, 0,1.
        /// </summary>
        internal static void Ring(int r, List<int> outDxDz)
        {
            // Cleared first, so a caller can reuse the same list between calls.
            outDxDz.Clear();
            List<int[]> tmp = new List<int[]>((2 * r + 1) * (2 * r + 1));
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                    tmp.Add(new int[] { dx, dz, dx * dx + dz * dz });
            // Ties in squared distance are broken by dz and then dx, so the order is fully fixed
            // regardless of the sort's stability.
            tmp.Sort(delegate (int[] a, int[] b)
            {
                if (a[2] != b[2]) return a[2].CompareTo(b[2]);
                if (a[1] != b[1]) return a[1].CompareTo(b[1]);
                return a[0].CompareTo(b[0]);
            });
            foreach (int[] t in tmp)
            {
                outDxDz.Add(t[0]); outDxDz.Add(t[1]);
            }
        }

        /// <summary>
        /// True when the offset lies inside the zone's own square, edges included: 32 passes and 33
        /// fails.
        /// </summary>
        internal static bool Inner(int dx, int dz)
        {
            return dx >= -(ZoneSize / 2) && dx <= ZoneSize / 2
                && dz >= -(ZoneSize / 2) && dz <= ZoneSize / 2;
        }

        /// <summary>
        /// Builds the padded, capped rectangle around bounds mnx–mxx by mnz–mxz, with inclusive
        /// width and height. It returns true only when that rectangle reaches past the zone's own
        /// ±32 square; otherwise the zone square already covers it.
        /// </summary>
        internal static bool GridBox(int cx, int cz, double mnx, double mxx, double mnz, double mxz, out int x0, out int z0, out int w, out int h)
        {
            x0 = (int)Math.Floor(mnx) - GridMargin;
            z0 = (int)Math.Floor(mnz) - GridMargin;
            int x1 = (int)Math.Ceiling(mxx) + GridMargin;
            int z1 = (int)Math.Ceiling(mxz) + GridMargin;
            // Each side is capped at 80 units from the centre, so w and h never exceed 161.
            x0 = Math.Max(x0, cx - GridMax / 2);
            z0 = Math.Max(z0, cz - GridMax / 2);
            x1 = Math.Min(x1, cx + GridMax / 2);
            z1 = Math.Min(z1, cz + GridMax / 2);
            w = x1 - x0 + 1;
            h = z1 - z0 + 1;
            // Bounds lying wholly beyond the cap invert the rectangle, and that case yields false.
            if (w <= 0 || h <= 0) return false;
            // Example: centre 640,-64 with bounds 620–670 by -80…-60 gives x0 596, z0 -104, x1 694
            // and z1 -36, so w is 99 and h is 69; 596 < 608 makes the result true.
            return x0 < cx - ZoneSize / 2 || z0 < cz - ZoneSize / 2 || x1 > cx + ZoneSize / 2 || z1 > cz + ZoneSize / 2;
        }

        internal static double PoseShare(float budgetMs, bool jobsWaiting)
        {
            // When other jobs are waiting, posing gets half the frame budget, so 4 ms becomes 2
            // ms.
            return jobsWaiting ? budgetMs * 0.5 : budgetMs;
        }

        internal static bool More(int doneThisFrame, double elapsedMs, float budgetMs)
        {
            // The first four items always run, so loading progresses even in a frame already over
            // budget; after that, work continues only while elapsed time stays under the budget.
            if (doneThisFrame < MinPerFrame) return true;
            return elapsedMs < budgetMs;
        }

        internal static bool Far(int zx, int zz, int px, int pz, int ahead)
        {
            // Uses the larger of the two axis distances, so rings are square; with look-ahead 3, a
            // zone 7 away is dropped and one 6 away is kept.
            return Math.Max(Math.Abs(zx - px), Math.Abs(zz - pz)) > ahead + DropBeyond;
        }

        /// <summary>
        /// Returns false with a short reason in why at the first failing check; why stays empty on
        /// success.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            List<int> ring = new List<int>();
            Ring(3, ring);
            if (ring.Count != (2 * 3 + 1) * (2 * 3 + 1) * 2 || ring[0] != 0 || ring[1] != 0)
            {
                why = "pierścień: środek najpierw, " + ((2 * 3 + 1) * (2 * 3 + 1)).ToString() + " stref";
                return false;
            }
            int prev = 0;
            HashSet<long> seen = new HashSet<long>();
            for (int i = 0; i < ring.Count; i += 2)
            {
                int d = ring[i] * ring[i] + ring[i + 1] * ring[i + 1];
                if (d < prev) { why = "pierścień: kolejność odległości"; return false; }
                prev = d;
                if (!seen.Add(Key(5, 120 + ring[i], -3 + ring[i + 1])))
                { why = "klucz strefy niejednoznaczny"; return false; }
            }
            if (Key(1, 2, 3) == Key(2, 2, 3) || Key(1, -1, 0) == Key(1, 0, -1))
            { why = "klucz: ziarno / znak"; return false; }
            if (!More(0, 99.0, 3f) || !More(3, 99.0, 3f) || More(4, 3.1, 3f) || !More(4, 1.0, 3f))
            {
                why = "budżet klatki";
                return false;
            }
            if (!Inner(0, 0) || !Inner(ZoneSize / 2, -(ZoneSize / 2))
                || Inner(ZoneSize / 2 + 1, 0) || Inner(0, -(ZoneSize / 2 + 1)))
            { why = "siatka strefy ±" + (ZoneSize / 2); return false; }
            int x0, z0, w, h;
            // Bounds -5…5 by -6…5 pad to -29…29 by -30…29, all within ±32, so false is expected
            // here.
            if (GridBox(0, 0, -5, 5, -6, 5, out x0, out z0, out w, out h))
            { why = "zapas: ozdoby w środku – bez siatki"; return false; }
            if (!GridBox(640, -64, 620.0, 670.0, -80.0, -60.0, out x0, out z0, out w, out h)
                || x0 != 596 || z0 != -104 || w != 694 - x0 + 1 || h != -36 - z0 + 1)
            { why = "zapas: prostokąt"; return false; }
            // Huge bounds are clamped to ±80 around the centre, so both sides must come out at
            // exactly 161.
            if (!GridBox(0, 0, -500, 500, -500, 500, out x0, out z0, out w, out h) || w != GridMax + 1 || h != GridMax + 1)
            { why = "zapas: najwyżej GridMax"; return false; }
            if (PoseShare(4f, true) != 2.0 || PoseShare(4f, false) != 4.0)
            { why = "podział budżetu"; return false; }
            if (Budget(0f) < 0.5f || Budget(999f) > 50f || Budget(float.NaN) != DefBudgetMs || Ahead(0) != 1 || Ahead(9) != 6)
            { why = "granice ustawień"; return false; }
            if (Far(10, 10, 10, 10, 3) || !Far(10 + 3 + DropBeyond + 1, 10, 10, 10, 3))
            { why = "usuwanie dalekich planów"; return false; }
            Stat st = new Stat();
            st.Add(2.0);
            st.Add(4.0);
            if (Math.Abs(st.Avg - 3.0) > 1e-9 || st.Max != 4.0 || st.N != 2)
            { why = "pomiary"; return false; }
            return true;
        }

        /// <summary>
        /// Running timing sample. Max starts at 0, so samples of zero or less never raise it. Text
        /// prints average/maximum, e.g. 3.0/4.0 ms for samples 2 and 4, or a dash when empty.
        /// </summary>
        internal sealed class Stat
        {
            internal int N;
            internal double Sum;
            internal double Max;
            internal void Add(double ms) { N++; Sum += ms; if (ms > Max) Max = ms; }
            internal double Avg { get { return N <= 0 ? 0.0 : Sum / N; } }
            internal string Text
            {
                get
                {
                    return N == 0 ? "–" : (
                        Avg.ToString("0.0", CultureInfo.InvariantCulture) + "/" +
                        Max.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
                }
            }
            /// <summary>
            /// Returns all three counters to the empty state used before the first Add.
            /// </summary>
            internal void Reset() { N = 0; Sum = 0.0; Max = 0.0; }
        }
    }
}
