/*
 * Pure rules for round, timed dips in a water surface ("holes"): edge weights, strength over time,
 * lowered surface height, placement spacing, lifetime changes, count limits, checks on network
 * input, displaced volume and its cost, and a self-test. Holes are plain Hole records kept in
 * lists the caller owns. Most methods take such a list plus the current time in milliseconds and
 * either read it or rewrite Until and Receding in place. The 3000 ms recede window ties them
 * together: Recede, RecedeOldest and Ghost cut a hole down to that window, and Active treats a
 * hole with no more than that left as inactive. Volume reuses one static dictionary as scratch
 * space, and SelfTest checks worked cases and reports each failure as text.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// Sama logika „Rozstąpionych Wód”, bez gry – to, co daje się sprawdzić bez odpalania Valheim.
    internal static class MagiaWodaSciezkaRules
    {
        /// <summary>
        /// Defaults and limits. ClampRadius, ClampDepth, StepRadius, EdgeOf and SpacingFor below
        /// read the radius, depth, edge and spacing values, so changing them also changes the
        /// results that SelfTest expects.
        /// </summary>
        internal const float DefaultRadius = 2f;
        internal const float DefaultEdge = 2f;
        internal const float DefaultDepth = 5f;
        internal const float DefaultSeconds = 20f;
        internal const float MinRadius = 2f;
        internal const float MaxRadius = 16f;
        internal const float RadiusStep = 1f;
        internal const float MinDepth = 0.5f;
        internal const float MaxDepth = 5f;
        internal const float LoadPer100 = 0.5f;// Y/s na 100 m³ wody
        internal const float EitrPer100 = 1.5f;// eitr na 100 m³ nowej objętości
        /// <summary>
        /// Grid cell size in metres used by Volume; each cell is sampled at its centre and counts
        /// as Cell × Cell of area.
        /// </summary>
        internal const float Cell = 1f;
        internal const float Spacing = 1.5f;
        internal const float Ahead = 3f;
        internal const float PulseSec = 0.5f;
        internal const float StrengthenStep = 5f;
        internal const float WeakenStep = 5f;
        internal const float MaxSeconds = 120f;
        internal const float Reach = 8f;
        internal const int MaxHoles = 64;
        /// Ile dołków naraz może być aktywnych.
        internal const int MaxActive = 48;
        internal const float AimMax = 25f;
        internal const float CircleSeconds = 90f;
        /// <summary>
        /// HeightOk compares against this bound inclusively, so feet exactly 3 m above the calm
        /// level still pass.
        /// </summary>
        internal const float MaxAbove = 3f;// najwyżej 3 m nad lustrem
        internal const float ShipMargin = 1f;
        internal const float SinkSec = 0.6f;
        internal const float MinWater = 0.3f;
        internal const int MaxSources = 10;
        internal const float ReadSec = 0.2f;
        internal const int Format = 1;

        /// <summary>
        /// Recede, RecedeOldest and Ghost shorten a hole to this window. Adjust will not shorten a
        /// hole below it, and Active needs strictly more than this remaining.
        /// </summary>
        private const long RecedeMs = 3000L;// czas powrotu wody

        /// <summary>
        /// Scratch map from a packed cell key to the deepest value seen in that cell. Volume clears
        /// it at the start of every call, so nothing carries over between calls.
        /// </summary>
        private static readonly Dictionary<long, float> s_cells = new Dictionary<long, float>();

        /// <summary>
        /// One dip. X, Z and R are its centre and radius, and Edge is the width of the soft rim.
        /// Eff is the depth that Volume multiplies by. Born and Until are millisecond timestamps,
        /// and Receding marks a hole that has been sent back early.
        /// </summary>
        internal sealed class Hole
        {
            public float X;
            public float Z;
            public float R;
            public float Edge;
            public float Depth;
            public float Eff;
            public bool Receding;
            public long Born;
            public long Until;
        }

        /// Waga w środku obniżenia wokół punktu: 1 wewnątrz, 0 poza, łagodny pas na krawędzi.
        internal static float Weight(float dx, float dz, float r, float edge)
        {
            // A zero or negative radius gives no dip at all. Points at or beyond r also give 0, so
            // the rim ends exactly at the radius.
            if (r <= 0f) return 0f;
            float d2 = dx * dx + dz * dz;
            if (d2 >= r * r) return 0f;
            // The edge width is kept between 0.01 and r, which stops a division by zero below and
            // keeps inner from going negative.
            float e =Math.Max(0.01f,Math.Min(edge, r));
            float inner = r - e;// od kąta płaskiego zaczyna się spad
            float d = (float)Math.Sqrt(d2);
            // Example with r 4 and edge 2: inner is 2, so d 3 gives t 0.5, and the smoothstep of
            // that is exactly 0.5.
            if (d <= inner) return 1f;
            float t = 1f - (d - inner) / e; // 1 przy granicy pasa, 0 na brzegu
            return t * t * (3f - 2f * t);// SmoothStep – bez kanciatych progów
        }

        /// Siła w danej chwili: 0,6 s wejścia, wygaszanie w ostatnich 3 s.
        internal static float Strength(long now, long born, long until)
        {
            // The dip ramps in over 600 ms after Born and fades over the last 3000 ms before
            // Until, taking the smaller of the two. Example with born 0 and until 20000: at 18500,
            // down is 0.5 and up is 1, so the strength is 0.5.
            if (now >= until) return 0f;
            float up =Clamp01((now - born) / 600f);
            float down =Clamp01((until - now) / 3000f);
            return Math.Min(up, down);
        }

        /// <summary>
        /// Blends the original height toward the floor at calm − depth by weight w, capped at 1.
        /// Example: orig 30.4, calm 30, depth 3 and w 0.5 give 30.4 + (27 − 30.4) × 0.5 = 28.7. A
        /// weight of 0 or less returns orig unchanged.
        /// </summary>
        internal static float Surface(float orig, float calm, float depth, float w)
        {
            if (w <= 0f) return orig;
            float low = calm - depth;
            return orig + (low - orig) * Math.Min(1f, w);
        }

        /// <summary>
        /// Rejects a new point only when some hole centre lies strictly closer than spacing, so a
        /// gap of exactly spacing is allowed. A null list always allows placement.
        /// </summary>
        internal static bool ShouldPlace(List<Hole> mine, float x, float z, float spacing)
        {
            if (mine == null) return true;
            float min2 = spacing * spacing;
            foreach (Hole h in mine)
            {
                float dx = h.X - x;
                float dz = h.Z - z;
                if (dx * dx + dz * dz < min2) return false;
            }
            return true;
        }

        /// Wydłuża lub skraca czas dołka: w górę najwyżej do capSec, w dół nie poniżej 3 s.
        internal static long Adjust(long until, long now, float stepSec, float capSec)
        {
            // Works on remaining time, not on Until, and never lets it go negative. A step of zero
            // takes the lengthening branch.
            long left = Math.Max(0L, until - now);
            long cap = (long)(capSec * 1000f);
            long step = (long)(stepSec * 1000f);
            long result;
            // Lengthening never shortens a hole that is already past the cap. Example with cap 120
            // s: 115 s left plus 5 s gives exactly 120 s, and 118 s left is clamped to 120 s.
            if (step >= 0L)
                result = left >= cap ? left : Math.Min(cap, left + step);
            else
                result = left <= RecedeMs ? left : Math.Max(RecedeMs, left + step);
            return now + result;
        }

        /// Usuwa wygasłe dołki, potem najstarsze ponad limit.
        internal static bool Prune(List<Hole> mine, long now, int max)
        {
            // The list must not be null. Expired holes (Until ≤ now) are removed first, walking
            // backwards so that RemoveAt does not shift entries still to be visited.
            bool changed = false;
            for (int i = mine.Count - 1; i >= 0; i--)
            {
                if (mine[i].Until <= now)
                {
                    mine.RemoveAt(i);
                    changed = true;
                }
            }
            // Then the holes with the smallest Born are removed one at a time until the count
            // fits. On a tie, the earliest in the list goes first. The return value reports
            // whether anything was removed.
            while (mine.Count > max)
            {
                int oldest = 0;
                for (int i = 1; i < mine.Count; i++)
                {
                    if (mine[i].Born < mine[oldest].Born) oldest = i;
                }
                mine.RemoveAt(oldest);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// A hole counts only while now &lt; Until and only where Weight is positive, so the exact
        /// rim and expired holes do not match.
        /// </summary>
        internal static bool InsideAny(List<Hole> holes, float x, float z, long now)
        {
            if (holes == null) return false;
            foreach (Hole h in holes)
            {
                if (now < h.Until && Weight(x - h.X, z - h.Z, h.R, h.Edge) > 0f) return true;
            }
            return false;
        }

        /// Sprawdza dane dołka przychodzące z sieci.
        internal static bool Sane(float x, float z, float r, float edge, float depth)
        {
            // Every value must be finite. The centre must lie within ±30000, the radius in 1–20,
            // the edge between 0 and the radius, and the depth in (0, 20].
            return Fin(x) && Fin(z) && Fin(r) && Fin(edge) && Fin(depth)
                && Math.Abs(x) < 30000f && Math.Abs(z) < 30000f
                && r >= 1f && r <= 20f
                && edge >= 0f && edge <= r
                && depth > 0f && depth <= 20f;
        }

        /// <summary>
        /// NaN falls back to the smallest radius, and infinities clamp to the nearer bound.
        /// </summary>
        internal static float ClampRadius(float r)
        {
            if (float.IsNaN(r)) return MinRadius;
            return Math.Max(MinRadius, Math.Min(MaxRadius, r));
        }

        /// <summary>
        /// Unlike the radius, a NaN depth falls back to the default depth rather than the minimum.
        /// </summary>
        internal static float ClampDepth(float d)
        {
            if (float.IsNaN(d)) return DefaultDepth;
            return Math.Max(MinDepth, Math.Min(MaxDepth, d));
        }

        internal static float EdgeOf(float r) => EdgeOf(r, DefaultDepth);

        /// <summary>
        /// The edge is at least DefaultEdge or the depth, whichever is larger, but never more than
        /// 0.6 r. Example: r 4 with depth 5 gives min(2.4, 5) = 2.4, and r 16 with depth 1 gives
        /// min(9.6, 2) = 2.
        /// </summary>
        internal static float EdgeOf(float r, float depth) => Math.Min(r * 0.6f, Math.Max(DefaultEdge, depth));

        /// <summary>
        /// Larger holes need wider spacing: r 10 gives 6 m, while small radii keep the 1.5 m floor.
        /// </summary>
        internal static float SpacingFor(float r) => Math.Max(Spacing, r * 0.6f);

        /// <summary>
        /// Only the sign of notch counts, so −3 moves one step, just like −1. Clamping before and
        /// after keeps the result in 2–16 even when r starts out of range.
        /// </summary>
        internal static float StepRadius(float r, int notch) =>
            ClampRadius(ClampRadius(r) + Math.Sign(notch) * RadiusStep);

        /// Rzeczywista głębokość: tyle wody, ile jest nad dnem.
        internal static float EffDepth(float depth, float calm, float ground) =>
            Math.Max(0f, Math.Min(depth, calm - ground));

        /// <summary>
        /// Convenience form that counts receding holes as well.
        /// </summary>
        internal static float Volume(List<Hole> holes, long now, bool strength, Hole extra = null) =>
            Volume(holes, now, strength, extra, false);

        /// Objętość odsuniętej wody w kratce 1 m; nakładające się dołki liczą się raz (maksimum na kratkę).
        internal static float Volume(List<Hole> holes, long now, bool strength, Hole extra, bool skipReceding)
        {
            // The list may be null. The loop runs one extra time, and that last pass handles
            // extra, which is counted at full strength as if already placed.
            s_cells.Clear();
            int count = holes != null ? holes.Count : 0;
            for (int i = 0; i <= count; i++)
            {
                Hole h = i < count ? holes[i] : extra;
                if (h == null || h.Eff <= 0f) continue;
                bool isExtra = ReferenceEquals(h, extra);
                // With skipReceding set, listed holes that are not Active (receding, or with 3 s
                // or less left) add nothing.
                if (skipReceding && !isExtra && !Active(h, now)) continue;
                // Listed holes are scaled by the timed ramp when strength is set, and otherwise
                // count fully until they expire.
                float factor = isExtra ? 1f : strength ? Strength(now, h.Born, h.Until) : now < h.Until ? 1f : 0f;
                if (factor <= 0f) continue;

                // Cells covering the hole's bounding square. Each one is tested at its centre, so
                // a cell counts only if its centre falls inside the radius.
                int x0 = (int)Math.Floor((h.X - h.R) / Cell);
                int x1 = (int)Math.Floor((h.X + h.R) / Cell);
                int z0 = (int)Math.Floor((h.Z - h.R) / Cell);
                int z1 = (int)Math.Floor((h.Z + h.R) / Cell);
                for (int cx = x0; cx <= x1; cx++)
                {
                    for (int cz = z0; cz <= z1; cz++)
                    {
                        float w = Weight((cx + 0.5f) * Cell - h.X, (cz + 0.5f) * Cell - h.Z, h.R, h.Edge);
                        if (w <= 0f) continue;
                        float value = w * h.Eff * factor;
                        // Packs cx into the high 32 bits and cz into the low 32. Casting cz to
                        // uint first stops a negative cz from sign-extending over the cx bits.
                        long key = ((long)cx << 32) ^ (uint)cz;
                        float old;
                        // Keeping the maximum per cell means overlapping holes are counted once. A
                        // copy of an existing hole adds nothing, and a neighbour adds only the
                        // cells where it goes deeper.
                        if (!s_cells.TryGetValue(key, out old) || value > old) s_cells[key] = value;
                    }
                }
            }
            float total = 0f;
            foreach (KeyValuePair<long, float> cell in s_cells) total += cell.Value;
            return total * Cell * Cell;
        }

        /// <summary>
        /// Negative inputs count as zero. Example: 140 m³ at 1 per 100 gives 1.4.
        /// </summary>
        internal static float LoadYps(float volume, float per100) =>
            Math.Max(0f, volume) * Math.Max(0f, per100) / 100f;

        /// <summary>
        /// Same proportional rule as LoadYps, applied to volume newly displaced.
        /// </summary>
        internal static float EitrCost(float newVolume, float per100) =>
            Math.Max(0f, newVolume) * Math.Max(0f, per100) / 100f;

        /// <summary>
        /// A NaN free amount always refuses. The 0.0005 tolerance lets float rounding pass, so free
        /// 1.4 against increment 1.4 is allowed.
        /// </summary>
        internal static bool FlowAllows(float free, float increment) =>
            !float.IsNaN(free) && free + 0.0005f >= increment;

        /// Najnowszy jeszcze nie wracający dołek wraca w 3 s; zwraca jego indeks albo -1.
        internal static int Recede(List<Hole> holes, long now)
        {
            // Picks the hole with the largest Born among those with more than 3 s left. A strict
            // comparison keeps the earlier list entry on ties. Holes already cut to 3 s are
            // skipped, so repeated calls work back through older holes and return −1 once none
            // qualify.
            int pick = -1;
            for (int i = 0; i < holes.Count; i++)
            {
                if (holes[i].Until - now > RecedeMs && (pick < 0 || holes[i].Born > holes[pick].Born)) pick = i;
            }
            if (pick >= 0)
            {
                holes[pick].Until = now + RecedeMs;
                holes[pick].Receding = true;
            }
            return pick;
        }

        /// <summary>
        /// A null hole is never active. A hole with exactly 3 s left is already treated as
        /// returning.
        /// </summary>
        internal static bool Active(Hole h, long now) => h != null && !h.Receding && h.Until - now > RecedeMs;

        /// <summary>
        /// Unlike Active, any unexpired hole that is not receding can still be extended, even in
        /// its last 3 s.
        /// </summary>
        internal static bool CanExtend(Hole h, long now) => h != null && !h.Receding && h.Until > now;

        /// <summary>
        /// Counts holes that pass Active, and returns 0 for a null list.
        /// </summary>
        internal static int ActiveCount(List<Hole> holes, long now)
        {
            int count = 0;
            if (holes != null)
            {
                foreach (Hole h in holes)
                {
                    if (Active(h, now)) count++;
                }
            }
            return count;
        }

        /// Przy osiągnięciu limitu najstarszy aktywny dołek płynnie wraca (3 s).
        internal static int RecedeOldest(List<Hole> holes, long now, int maxActive)
        {
            // Does nothing below the limit. At or above it, exactly one hole (the active one with
            // the smallest Born) is cut to 3 s, which lowers ActiveCount by one.
            if (ActiveCount(holes, now) < maxActive) return -1;
            int pick = -1;
            for (int i = 0; i < holes.Count; i++)
            {
                if (Active(holes[i], now) && (pick < 0 || holes[i].Born < holes[pick].Born)) pick = i;
            }
            if (pick >= 0)
            {
                holes[pick].Until = now + RecedeMs;
                holes[pick].Receding = true;
            }
            return pick;
        }

        /// <summary>
        /// Counts every unexpired hole, receding ones included, so a full list of receding holes
        /// leaves no room until they expire.
        /// </summary>
        internal static bool HasRoom(List<Hole> holes, long now, int max)
        {
            int live = 0;
            if (holes != null)
            {
                foreach (Hole h in holes)
                {
                    if (h.Until > now) live++;
                }
            }
            return live < max;
        }

        /// <summary>
        /// Averages EffDepth over the first n entries, so n must not exceed grounds.Length.
        /// Example: depth 5, calm 30 and grounds 27, 20, 31, 25 give 3, 5, 0 and 5, so the result
        /// is 13 / 4 = 3.25.
        /// </summary>
        internal static float EffDepthAvg(float depth, float calm, float[] grounds, int n)
        {
            if (grounds == null || n <= 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < n; i++) sum += EffDepth(depth, calm, grounds[i]);
            return sum / n;
        }

        /// Punkty próbek dna: środek, 4 na 0,5 r i 4 na 0,9 r (obrócone o 45°). Zwraca liczbę punktów.
        internal static int GroundSamples(float x, float z, float r, float[] into)
        {
            // into must hold at least 18 floats, written as x,z pairs: the centre first, then the
            // inner ring, then the outer ring.
            into[0] = x;
            into[1] = z;
            int at = 2;
            foreach (float frac in new[] { 0.5f, 0.9f })
            {
                for (int k = 0; k < 4; k++)
                {
                    // The 0.5 r ring sits at 0°, 90°, 180° and 270°. The 0.9 r ring (frac > 0.6)
                    // is shifted by 45°, so the two rings do not line up.
                    double angle = k * Math.PI / 2d + (frac > 0.6f ? Math.PI / 4d : 0d);
                    into[at++] = x + (float)Math.Cos(angle) * r * frac;
                    into[at++] = z + (float)Math.Sin(angle) * r * frac;
                }
            }
            return at / 2;
        }

        /// <summary>
        /// Feet may be any distance below the calm level. NaN fails.
        /// </summary>
        internal static bool HeightOk(float feetY, float calm) => !float.IsNaN(feetY) && feetY - calm <= MaxAbove;

        /// <summary>
        /// Swaps the load currently held for the load at full strength. Example: free 1, held 0.5
        /// and full 2 give −0.5.
        /// </summary>
        internal static float FreeFull(float freeRaw, float heldYps, float fullYps) =>
            freeRaw + Math.Max(0f, heldYps) - Math.Max(0f, fullYps);

        /// <summary>
        /// Overloaded when the burden minus held load plus active load is greater than the flow
        /// plus 0.001. Example: flow 5 and burden 6 with held 2 give 7 &gt; 5 with active 3, but
        /// give exactly 5 with active 1, which is not an overload.
        /// </summary>
        internal static bool NeedRecede(float flow, float burdenTotal, float heldYps, float activeYps) =>
            burdenTotal - Math.Max(0f, heldYps) + Math.Max(0f, activeYps) > flow + 0.001f;

        /// <summary>
        /// Finds the point of the margin-expanded rectangle nearest the circle centre. Touching
        /// exactly at distance r does not count as a hit. Example: a circle at the origin with r 4,
        /// against a rectangle starting at x 4.5 with margin 1, is 3.5 away, so it hits.
        /// </summary>
        internal static bool CircleHitsRect(float x, float z, float r, float x0, float x1, float z0, float z1, float margin)
        {
            float nx = Math.Max(x0 - margin, Math.Min(x, x1 + margin));
            float nz = Math.Max(z0 - margin, Math.Min(z, z1 + margin));
            float dx = x - nx;
            float dz = z - nz;
            return dx * dx + dz * dz < r * r;
        }

        /// Kopia dołka po zniknięciu źródła: woda wraca płynnie w najwyżej 3 s.
        internal static Hole Ghost(Hole h, long now)
        {
            // Returns a new record and leaves h unchanged. A hole that already ends within 3 s
            // keeps its own Until.
            return new Hole
            {
                X = h.X, Z = h.Z, R = h.R, Edge = h.Edge, Depth = h.Depth, Eff = h.Eff, Born = h.Born,
                Until = Math.Min(h.Until, now + RecedeMs),
                Receding = true
            };
        }

        /// <summary>
        /// True only for values that are neither NaN nor infinite.
        /// </summary>
        private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Each T call that fails records its reason. The method returns true only if every check
        /// passed, and otherwise puts the reasons in detail, joined with "; ".
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            void T(bool ok, string reason)
            {
                if (!ok) bad.Add(reason);
            }

            T(Weight(0f, 0f, 4f, 2f) == 1f && Weight(2f, 0f, 4f, 2f) == 1f && Weight(4f, 0f, 4f, 2f) == 0f
              && Weight(5f, 0f, 4f, 2f) == 0f, "waga: płaskie dno i zero na brzegu");
            float mid = Weight(3f, 0f, 4f, 2f);
            T(Math.Abs(mid - 0.5f) < 0.0001f && Weight(2.5f, 0f, 4f, 2f) > mid && Weight(3.5f, 0f, 4f, 2f) < mid,
                "waga: gładka krawędź");
            T(Strength(0L, 0L, 20000L) == 0f && Strength(600L, 0L, 20000L) == 1f && Strength(10000L, 0L, 20000L) == 1f
              && Math.Abs(Strength(18500L, 0L, 20000L) - 0.5f) < 0.0001f && Strength(20000L, 0L, 20000L) == 0f,
                "siła: opadanie i powrót");
            T(Surface(30.4f, 30f, 3f, 1f) == 27f && Surface(30.4f, 30f, 3f, 0f) == 30.4f
              && Math.Abs(Surface(30.4f, 30f, 3f, 0.5f) - 28.7f) < 0.0001f,
                "powierzchnia: płaskie dno bez fal, poza dołkiem bez zmian");

            // A shared fixture with radius 4, edge 2 and lifetime 0–20000 ms, used by the spacing
            // and Inside checks.
            var one = new List<Hole> { new Hole { X = 0f, Z = 0f, R = 4f, Edge = 2f, Depth = 3f, Born = 0L, Until = 20000L } };
            T(!ShouldPlace(one, 1f, 0f, 1.5f) && ShouldPlace(one, 1.6f, 0f, 1.5f) && ShouldPlace(null, 0f, 0f, 1.5f),
                "odstęp dołków");
            T(Adjust(20000L, 10000L, 5f, MaxSeconds) == 25000L && Adjust(20000L, 10000L, -5f, MaxSeconds) == 15000L
              && Adjust(12000L, 10000L, -5f, MaxSeconds) == 12000L && Adjust(16000L, 10000L, -5f, MaxSeconds) == 13000L,
                "Q i PPM: ± czas");
            T(Adjust(125000L, 10000L, 5f, MaxSeconds) == 130000L && Adjust(128000L, 10000L, 5f, MaxSeconds) == 130000L,
                "Q: limit czasu");
            T(InsideAny(one, 1f, 1f, 5000L) && !InsideAny(one, 5f, 0f, 5000L) && !InsideAny(one, 0f, 0f, 20000L),
                "Q tylko w obszarze obniżenia");

            // 69 holes with Born 0–68. Hole 3 has expired by time 10, so pruning removes it and
            // then the four oldest of the rest, leaving 64 with Born 5 first.
            var many = new List<Hole>();
            for (int i = 0; i < 69; i++)
                many.Add(new Hole { X = i, Born = i, Until = i == 3 ? 5L : 99999L });
            T(Prune(many, 10L, MaxHoles) && many.Count == MaxHoles && many[0].Born == 5L && !Prune(many, 10L, MaxHoles),
                "limit dołków: najpierw wygasłe, potem najstarsze");
            T(Sane(1f, 2f, 4f, 2f, 3f) && !Sane(float.NaN, 0f, 4f, 2f, 3f) && !Sane(0f, 0f, 40f, 2f, 3f)
              && !Sane(0f, 0f, 4f, 5f, 3f) && !Sane(0f, 0f, 4f, 2f, 0f), "dane z sieci");
            T(ClampDepth(9f) == 5f && ClampDepth(0.1f) == 0.5f && ClampRadius(1f) == 2f && ClampRadius(20f) == MaxRadius
              && StepRadius(4f, 1) == 5f && StepRadius(4f, -1) == 3f && StepRadius(MaxRadius, 1) == MaxRadius
              && StepRadius(8f, 1) == 9f && StepRadius(2f, -3) == 2f
              && Math.Abs(EdgeOf(4f) - 2.4f) < 0.0001f && Math.Abs(EdgeOf(3f) - 1.8f) < 0.0001f
              && EdgeOf(MaxRadius, 5f) == 5f && Math.Abs(EdgeOf(MaxRadius, 1f) - 2f) < 0.0001f
              && SpacingFor(2f) == 1.5f && Math.Abs(SpacingFor(10f) - 6f) < 0.0001f,
                "promień 2–16 m co 1 m, krawędź min(2, r/2), głębokość 0,5–5 m");
            T(EffDepth(5f, 30f, 27f) == 3f && EffDepth(5f, 30f, 20f) == 5f && EffDepth(5f, 30f, 31f) == 0f,
                "rzeczywista głębokość: tyle wody, ile nad dnem");

            // Centred on a cell centre, so the grid samples fall symmetrically around it.
            var deep = new Hole { X = 0.5f, Z = 0.5f, R = 4f, Edge = 2f, Depth = 5f, Eff = 5f, Born = 0L, Until = 100000L };
            float single = Volume(new List<Hole> { deep }, 50000L, true, null);
            T(single > 120f && single < 170f, "objętość jednego dołka r 4 m, 5 m ≈ 140 m³ (" + single.ToString("0") + ")");
            float same = Volume(new List<Hole> { deep }, 50000L, true,
                new Hole { X = 0.5f, Z = 0.5f, R = 4f, Edge = 2f, Depth = 5f, Eff = 5f });
            T(Math.Abs(same - single) < 0.01f, "ten sam dołek drugi raz nie dokłada objętości");
            float added = Volume(new List<Hole> { deep }, 50000L, true,
                new Hole { X = 2f, Z = 0.5f, R = 4f, Edge = 2f, Depth = 5f, Eff = 5f }) - single;
            T(added > 20f && added < 80f, "sąsiedni dołek 1,5 m dalej dokłada tylko nową wodę (" + added.ToString("0") + " m³)");
            var shallow = new Hole { X = 0.5f, Z = 0.5f, R = 4f, Edge = 2f, Depth = 5f, Eff = 1f, Born = 0L, Until = 100000L };
            T(Math.Abs(Volume(new List<Hole> { shallow }, 50000L, true, null) - single / 5f) < 0.5f,
                "płytka woda – mniej objętości");
            T(Volume(new List<Hole> { deep }, 100000L, true, null) == 0f
              && Volume(new List<Hole> { deep }, 98500L, true, null) < single * 0.6f,
                "wracająca woda zmniejsza objętość");
            T(Math.Abs(LoadYps(140f, 1f) - 1.4f) < 0.0001f && Math.Abs(EitrCost(100f, 3f) - 3f) < 0.0001f
              && FlowAllows(1.4f, 1.4f) && !FlowAllows(1.3f, 1.4f) && !FlowAllows(float.NaN, 0f),
                "obciążenie 1 Y/s na 100 m³, eitr 3 na 100 m³, odmowa przy braku wolnego przepływu");

            // At 10000 ms the third hole has only 1000 ms left, so Recede picks the second (Born
            // 5), then the first, then nothing.
            var three = new List<Hole>
            {
                new Hole { Born = 1L, Until = 90000L },
                new Hole { Born = 5L, Until = 90000L },
                new Hole { Born = 9L, Until = 11000L }
            };
            T(Recede(three, 10000L) == 1 && three[1].Until == 13000L && Recede(three, 10000L) == 0
              && Recede(three, 10000L) == -1, "przeciążenie: najnowszy jeszcze nie wracający dołek wraca w 3 s");
            T(three[1].Receding && three[0].Receding && !CanExtend(three[1], 10000L)
              && CanExtend(new Hole { Until = 20000L }, 10000L) && !CanExtend(new Hole { Until = 9000L }, 10000L), "");

            // Exactly MaxActive active holes, so RecedeOldest fires once on Born 100 and then
            // stops, since the count is now below the limit.
            var full = new List<Hole>();
            for (int i = 0; i < MaxActive; i++)
                full.Add(new Hole { Born = 100 + i, Until = 90000L });
            T(RecedeOldest(full, 10000L, MaxActive) == 0 && full[0].Receding && full[0].Until == 13000L
              && ActiveCount(full, 10000L) == 47 && RecedeOldest(full, 10000L, MaxActive) == -1
              && HasRoom(full, 10000L, MaxHoles), "0.42.50: przy 48 najstarszy płynnie wraca (3 s), bez skoku");

            // Every slot is taken by receding but unexpired holes. There is no room at 10000 ms,
            // but there is at 95000 ms, after all of them have expired.
            var crowded = new List<Hole>();
            for (int i = 0; i < MaxHoles; i++)
                crowded.Add(new Hole { Born = i, Until = 90000L, Receding = true });
            T(!HasRoom(crowded, 10000L, MaxHoles) && HasRoom(crowded, 95000L, MaxHoles), "0.42.50: pełny zapis – E odmawia");

            var samples = new float[18];
            T(GroundSamples(0f, 0f, 4f, samples) == 9 && samples[0] == 0f && Math.Abs(samples[2] - 2f) < 0.0001f
              && Math.Abs(Math.Sqrt(samples[16] * samples[16] + samples[17] * samples[17]) - 3.6f) < 0.001f,
                "0.42.50: 9 próbek dna (środek, 0,5 r, 0,9 r)");
            T(Math.Abs(EffDepthAvg(5f, 30f, new[] { 27f, 20f, 31f, 25f }, 4) - 3.25f) < 0.0001f
              && EffDepthAvg(5f, 30f, null, 0) == 0f, "0.42.50: głębokość ze średniej próbek dna");
            T(HeightOk(33f, 30f) && !HeightOk(33.5f, 30f) && HeightOk(20f, 30f) && !HeightOk(float.NaN, 30f),
                "0.42.50: E najwyżej 3 m nad lustrem");
            T(Math.Abs(FreeFull(1f, 0.5f, 2f) - -0.5f) < 0.0001f && Math.Abs(FreeFull(2f, 1f, 1f) - 2f) < 0.0001f,
                "0.42.50: sprawdzenie E przy pełnej sile dołków");
            T(NeedRecede(5f, 6f, 2f, 3f) && !NeedRecede(5f, 6f, 2f, 1f) && !NeedRecede(5f, 4f, 0f, 0f),
                "0.42.50: przy przeciążeniu najpierw wraca woda (dopóki po powrocie nadal brakuje)");
            T(CircleHitsRect(0f, 0f, 4f, 4.5f, 10f, -2f, 2f, 1f) && !CircleHitsRect(0f, 0f, 4f, 6f, 10f, -2f, 2f, 1f)
              && CircleHitsRect(5f, 0f, 2f, 4.5f, 10f, -2f, 2f, 0f), "0.42.50: obrys łodzi");

            Hole ghost = Ghost(new Hole { X = 1f, Until = 50000L, Born = 3L }, 10000L);
            T(ghost.Until == 13000L && ghost.Receding && ghost.X == 1f
              && Ghost(new Hole { Until = 11000L }, 10000L).Until == 11000L, "0.42.50: zniknięte źródło – woda wraca płynnie");

            // A receding hole still counts toward volume unless skipReceding is set.
            var receding = new List<Hole>
            {
                new Hole { X = 0.5f, Z = 0.5f, R = 4f, Edge = 2f, Depth = 5f, Eff = 5f, Born = 0L, Until = 100000L, Receding = true }
            };
            T(Volume(receding, 50000L, false, null, true) == 0f && Volume(receding, 50000L, false, null, false) > 100f,
                "0.42.50: objętość bez wracających");

            // An empty reason string still counts as a failure, even though it adds no text.
            detail = bad.Count == 0 ? "OK Rozstąpione Wody (reguły)" : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
