/*
 * Recognizes a hand-drawn glyph as a circle, triangle, square or rectangle, or pentagram from
 * points tagged with a stroke id S. It returns the centre, radius, an idealized closed outline,
 * and any leftover strokes or dots normalized as fill. Classify splits the points into strokes and
 * tries the pentagram test first. It then analyses each stroke as a loop, and only if that fails
 * does it join stroke ends into chains and analyse those. Loop analysis runs a strict pass (close
 * the ends, circularity, corner reduction) and falls back to a looser fit (whitened least-squares
 * circle, best three- or four-corner polygon). Finalize squares up four-corner shapes, and Finish
 * turns the winning loop into a Result. All work happens in static methods on local data.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // Rozpoznawanie kształtów glifów. Bezstanowe, deterministyczne.
    public static class MagiaGlyphShape
    {
        /// <summary>
        /// Output of Classify; Kind None means nothing was recognized. Inner entries store each
        /// leftover stroke point as an x,y pair, so a stroke with many points gives a long array,
        /// and a dot gives exactly two pairs.
        /// </summary>
        public sealed class Result
        {
            public GlyphKind Kind;
            /// <summary>
            /// R is the radius in input units: the mean sample distance for a strict circle, the
            /// mean distance to the fitted centre for a fitted circle, the farthest vertex for a
            /// strict triangle, the half-diagonal after Finalize for a square, and the mean tip
            /// radius for a pentagram.
            /// </summary>
            public float Cx, Cy, R;
            // Proporcje boków prostokąta i kąt dłuższego boku w [0, π); Ideal to wyprostowany obrys.
            public float Aspect = 1f;
            public float Angle;
            /// <summary>
            /// Closed polyline with the first point repeated at the end: 49 points for a circle,
            /// vertex count plus one for a polygon, and six points in star drawing order for a
            /// pentagram.
            /// </summary>
            public float[] Ideal;
            public readonly List<float[]> Inner = new List<float[]>(); // wypełnienie: [x1,y1, x2,y2]
        }

        /// <summary>
        /// Minimal point type used for all geometry here; the caller's Pt values are copied into it
        /// by Split and Dots.
        /// </summary>
        private struct V
        {
            public float X;
            public float Y;

            public V(float x, float y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Intermediate result of loop analysis. Size is the larger bounding-box side of the
        /// analysed stroke or chain; it scales every tolerance and is the ranking key in Build.
        /// Poly stays null for circles, and Upright is filled only by Finalize for four-corner
        /// shapes.
        /// </summary>
        private sealed class Loop
        {
            public GlyphKind Kind;
            public float Cx, Cy, R;
            public float Size;
            public float Angle;
            public List<V> Upright;
            public List<V> Poly;
            public float Aspect = 1f;
        }

        /// <summary>
        /// Straight piece of a stroke, used only by the pentagram test.
        /// </summary>
        private sealed class Seg
        {
            public V A;
            public V B;
        }

        // ---------------- Progi ----------------
        public const float CloseFrac = 0.12f;   // domknięcie i łączenie po długości
        /// <summary>
        /// Corner reduction tolerance as a fraction of Size: with Size 200, a vertex is dropped
        /// while it lies closer than 12 units to the segment joining its neighbours.
        /// </summary>
        public const float CornerTol = 0.06f;
        public const float SquareAngleTol = 13f;// odchył kąta kwadratu/prostokąta od 90°
        public const float SquareUprightTol = 15f; // kwadrat: bok w ~osi ±x
        public const float RectSideRatio = 3f;  // prostokąt: dłuższy/krótszy bok, powyżej = krecha
        public const float SquareDiagonalRatio = 0.92f; // kwadrat: krótsza/dłuższa przekątna
        public const float MinTriangleAngle = 22f; // najmniejszy kąt trójkąta
        public const float CircleMinCircularity = 0.8f; // powyżej: kandydat okręgu
        public const float CircleSureCircularity = 0.9f; // powyżej: okręg od razu
        public const float InsideFrac = 0.9f;   // ile kresek mieści się w obrysie, by uznać za wypełnienie
        public const float InsideGrow = 1.12f;  // margines obrysu na kreski przylegające do linii
        /// <summary>
        /// Number of arc-length samples per loop; every rms and maximum deviation test is taken
        /// over these samples.
        /// </summary>
        public const int ResampleN = 96;
        /// <summary>
        /// Classify rejects more strokes than this outright.
        /// </summary>
        public const int MaxStrokes = 400;
        /// <summary>
        /// Chain compares every pair of chains for each merge and may merge up to n−1 times, so it
        /// is only run for 2 to 40 strokes.
        /// </summary>
        public const int MaxChainStrokes = 40;
        /// <summary>
        /// With ChainMaxCover, the ink length of a chained loop must lie between 85% and 115% of
        /// the ideal outline length; for a circle of radius 50 (outline about 314), that is roughly
        /// 267 to 361.
        /// </summary>
        public const float ChainMinCover = 0.85f; // pętla z łączonych kresek: ślad vs obrys
        public const float ChainMaxCover = 1.15f;

        public const float JoinFrac = 0.2f;     // łączenie końców kresek: 20% przekątnej ramki
        /// <summary>
        /// A dot is tested and stored as a horizontal segment of this length in input units, so it
        /// has two points for InsideFraction.
        /// </summary>
        public const float DotLength = 1.5f;    // kropka: długość zastępczego odcinka
        public const float MaxOvershoot = 0.12f;
        /// <summary>
        /// After CloseLoop trims overlapping ends, the remaining end gap must be at most 5% of the
        /// kept path length; an untrimmed stroke is allowed CloseFrac, 12%, instead.
        /// </summary>
        public const float OverlapGap = 0.05f;
        public const float OpenGapFrac = 0.26f;  // otwarte kształty: koniec do początku ≤ 26% długości
        public const float OpenFitTol = 0.045f; // otwarty kształt: średnia odchyłka od idealnego obrysu
        public const float OpenMinSide = 0.16f; // bok trójkąta ≥ 16% obwodu
        public const float OpenMaxDev = 0.10f;   // żaden punkt dalej niż 10% rozmiaru
        public const float OpenMinAngle = 30f;   // najmniejszy kąt otwartego trójkąta
        public const float OpenMaxSideRatio = 3.2f; // dłuższy bok ≤ 3,2× krótszy
        public const float CornerMinCover = 0.72f;  // ślad względem obwodu idealnego kształtu
        public const float CornerMaxCover = 1.06f;
        public const float ClosedMaxSideRatio = 4.5f; // dłuższy bok domkniętego trójkąta ≤ 4.5× krótszy
        public const float RectOppositeRatio = 1.4f; // przeciwne boki: dłuższy ≤ 1.4× krótszy
        public const float RectParallelTol = 12f; // przeciwne boki: kąt kierunków ≤ 12°
        public const float PolyRms = 0.045f;    // domknięty trójkąt/kwadrat: rms odchyłki od idealnego
        public const float PolyMax = 0.13f;     // i żaden punkt dalej niż 13% rozmiaru
        public const float CircleRadialRms = 0.075f; // promieniowo: rms/średnia
        public const float CircleMaxGap = 0.2f;
        public const float CircleFitRms = 0.09f;   // rms dopasowanego okręgu
        public const float CircleStrongRms = 0.045f; // to już wyraźny okręg
        public const float EllipseMaxAspect = 1.4f;  // dłuższa/krótsza oś elipsy
        public const float TriangleVsQuad = 0.6f;// czwarty róg musi tłumaczyć 40% odchyłki trójkąta
        public const float RectMinCover = 0.85f; // otwarty kwadrat/prostokąt ≥ 85% obwodu
        public const float RectMaxGap = 0.13f;   // i luka do 13% obwodu
        public const float PolyBeatsCircle = 0.8f; // wielokąt musi być wyraźnie lepszy od okręgu

        // ---------------- Wejście ----------------

        public static Result Classify(List<MagiaGlyphRecognizer.Pt> raw)
        {
            // Shared rejection result; fewer than four points never form a glyph.
            Result none = new Result { Kind = GlyphKind.None };
            if (raw == null || raw.Count < 4) return none;
            // Strokes with fewer than two points are dropped here, so strokes can be empty even
            // when raw is not.
            List<List<V>> strokes = Split(raw);
            if (strokes.Count == 0 || strokes.Count > MaxStrokes) return none;
            // The star is tested before any loop analysis, so a drawing that passes both tests
            // comes out as Pentagram.
            Result star = TryPentagram(strokes);
            if (star != null) return star;
            // Najpierw każda kreska osobno, potem kreski połączone końcami.
            List<int>[] single = new List<int>[strokes.Count];
            // Each stroke owns only itself in this pass, so Finish treats every other stroke as a
            // fill candidate that must lie inside the chosen loop.
            for (int i = 0; i < strokes.Count; i++) single[i] = new List<int> { i };
            // Candidates and strokes are the same list here; only the largest loop is finished,
            // and a null from Finish ends this pass without trying smaller loops.
            Result built = Build(raw, strokes, strokes, single);
            if (built != null) return built;
            // Chaining needs at least two strokes and is capped by MaxChainStrokes.
            if (strokes.Count >= 2 && strokes.Count <= MaxChainStrokes)
            {
                List<int>[] members;
                List<List<V>> chains = Chain(strokes, out members);
                // An equal count means no ends were joined; the single-stroke pass has already
                // seen every candidate, so chain analysis would add nothing.
                if (chains.Count < strokes.Count)
                {
                    built = BuildChain(raw, strokes, chains, members);
                    if (built != null) return built;
                }
            }
            return none;
        }

        // Największa pętla spośród kandydatów.
        private static Result Build(List<MagiaGlyphRecognizer.Pt> raw, List<List<V>> strokes, List<List<V>> cands, List<int>[] members)
        {
            // Index of the winning candidate, so its member stroke indices can be handed to
            // Finish.
            int best_owner = -1;
            float best_size = 0f;
            Loop best = null;
            for (int i = 0; i < cands.Count; i++)
            {
                Loop lp = AnalyseLoop(cands[i]);
                // The strict comparison keeps the earlier candidate when two loops have the same
                // Size.
                if (lp != null && lp.Size > best_size) { best_size = lp.Size; best_owner = i; best = lp; }
            }
            if (best == null) return null;
            return Finish(raw, strokes, best, members[best_owner]);
        }

        // Łańcuchy z co najmniej dwóch kresek, od największego; ślad musi pokrywać obrys.
        private static Result BuildChain(List<MagiaGlyphRecognizer.Pt> raw, List<List<V>> strokes, List<List<V>> chains, List<int>[] members)
        {
            List<int> order = new List<int>();
            // Single-stroke chains are skipped because Build has already analysed them as lone
            // strokes.
            for (int i = 0; i < chains.Count; i++) if (members[i].Count >= 2) order.Add(i);
            // Largest bounding box first; only the top three chains are tried below.
            order.Sort((x, y) => Diag(chains[y]).CompareTo(Diag(chains[x])));
            for (int k = 0; k < order.Count && k < 3; k++)
            {
                Loop lp = AnalyseLoop(chains[order[k]]);
                if (lp == null) continue;
                // Ideal outline length: the circumference for a circle, the closed polygon
                // perimeter otherwise.
                float outer = lp.Kind == GlyphKind.Circle ? 2f * (float)Math.PI * lp.R : PolyPerimeter(lp.Poly);
                float ink = PathLen(chains[order[k]]);
                // A chain whose ink is much longer or shorter than its fitted outline is not one
                // clean loop. A zero outline, including PolyPerimeter's 0 for a missing polygon,
                // is rejected here too.
                if (outer < 1e-6f || ink < ChainMinCover * outer || ink > ChainMaxCover * outer) continue;
                Result r = Finish(raw, strokes, lp, members[order[k]]);
                // A null from Finish means some other stroke fell outside this loop, so the next
                // chain is tried.
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Sums every side including the closing one; returns 0 for fewer than three vertices.
        /// </summary>
        private static float PolyPerimeter(List<V> poly)
        {
            if (poly == null || poly.Count < 3) return 0f;
            float per = 0f;
            for (int i = 0; i < poly.Count; i++) per += Dist(poly[i], poly[(i + 1) % poly.Count]);
            return per;
        }

        // Pozostałe kreski muszą leżeć w obrysie; trafiają do wypełnienia.
        private static Result Finish(List<MagiaGlyphRecognizer.Pt> raw, List<List<V>> strokes, Loop bestLoop, List<int> used)
        {
            // The Result is filled from the loop before the fill checks, but it is discarded if
            // any stroke fails them.
            Result res = new Result
            {
                Kind = bestLoop.Kind,
                Cx = bestLoop.Cx,
                Cy = bestLoop.Cy,
                R = bestLoop.R,
                Aspect = bestLoop.Aspect,
                Angle = bestLoop.Angle,
                Ideal = IdealOf(bestLoop)
            };
            for (int i = 0; i < strokes.Count; i++)
            {
                if (used.Contains(i)) continue;
                // One stray stroke with fewer than 90% of its points inside the grown outline
                // rejects the whole drawing, not just that stroke.
                if (InsideFraction(strokes[i], bestLoop) < InsideFrac) return null;
            }
            // Maps the loop's diameter 2R to 1. With R = 100 and centre (0,0), a point (30,40)
            // becomes (0.15, 0.2), and (130,40) becomes (0.65 clamped to 0.6, 0.2).
            float scale = 1f / (2f * bestLoop.R); // pętla na kwadrat 1×1 wysrodkowany w 0
            for (int i = 0; i < strokes.Count; i++)
            {
                if (used.Contains(i)) continue;
                List<V> c = strokes[i];
                // One x,y pair per stroke point, in the stroke's own drawing order.
                float[] seg = new float[c.Count * 2];
                for (int j = 0; j < c.Count; j++)
                {
                    seg[2 * j] = Clamp((c[j].X - bestLoop.Cx) * scale, -0.6f, 0.6f);
                    seg[2 * j + 1] = Clamp((c[j].Y - bestLoop.Cy) * scale, -0.6f, 0.6f);
                }
                res.Inner.Add(seg);
            }
            // Kropki wewnątrz obrysu.
            foreach (V d in Dots(raw))
            {
                // A dot outside the loop is silently skipped rather than rejecting the drawing,
                // unlike a full stroke.
                if (InsideFraction(new List<V> { d, new V(d.X + DotLength, d.Y) }, bestLoop) < InsideFrac) continue;
                float dx = Clamp((d.X - bestLoop.Cx) * scale, -0.6f, 0.6f);
                float dy = Clamp((d.Y - bestLoop.Cy) * scale, -0.6f, 0.6f);
                // Stored as a two-point segment of DotLength in input units, scaled like the other
                // fill.
                res.Inner.Add(new float[] { dx, dy, dx + DotLength * scale, dy });
            }
            return res;
        }

        // Łączy końce kresek (odległość ≤ 20% większego wymiaru ramki) aż do ustabilizowania.
        private static List<List<V>> Chain(List<List<V>> strokes, out List<int>[] members)
        {
            // Each chain starts as one stroke; keep runs parallel to chains and holds the stroke
            // indices merged into each chain.
            List<List<V>> chains = new List<List<V>>();
            List<List<int>> keep = new List<List<int>>();
            for (int i = 0; i < strokes.Count; i++)
            {
                chains.Add(strokes[i]);
                keep.Add(new List<int> { i });
            }
            // Greedy merging: each pass joins the single closest end pair among all chain pairs.
            // It stops when one chain remains or no pair is close enough.
            while (chains.Count > 1)
            {
                int bi = -1, bj = -1, bo = 0;
                float bd = float.MaxValue;
                for (int i = 0; i < chains.Count; i++)
                    for (int j = i + 1; j < chains.Count; j++)
                    {
                        // The join threshold scales with the larger chain: chains with Diag 100
                        // and 60 may join if some pair of ends is within 20 units.
                        float th = JoinFrac * Math.Max(Diag(chains[i]), Diag(chains[j]));
                        V ai = chains[i][0], bi2 = chains[i][chains[i].Count - 1];
                        V aj = chains[j][0], bj2 = chains[j][chains[j].Count - 1];
                        float dBA = Dist(bi2, aj), dBB = Dist(bi2, bj2), dAA = Dist(ai, aj), dAB = Dist(ai, bj2);
                        float d = Math.Min(Math.Min(dBA, dBB), Math.Min(dAA, dAB));
                        if (d > th) continue;
                        if (d >= bd) continue;
                        bd = d; bi = i; bj = j;
                        // Chooses which ends meet; on equal distances the order BA, BB, AA, AB
                        // decides.
                        bo = d == dBA ? 0 : d == dBB ? 1 : d == dAA ? 2 : 3;
                    }
                if (bi < 0) break;
                // Copies are reversed so the closest ends become adjacent. For case 1 (end to end)
                // b is reversed. For case 2 (start to start) a is reversed. For case 3 (start of i
                // to end of j) both are reversed, so a ends at i's start and b starts at j's end.
                List<V> a = new List<V>(chains[bi]);
                List<V> b = new List<V>(chains[bj]);
                if (bo == 1) b.Reverse();
                else if (bo == 2) a.Reverse();
                else if (bo == 3) { a.Reverse(); b.Reverse(); }
                a.AddRange(b);
                // Member lists are concatenated in the same order so Finish can exclude exactly
                // these strokes from fill.
                List<int> merged = new List<int>(keep[bi]);
                merged.AddRange(keep[bj]);
                chains[bi] = a;
                keep[bi] = merged;
                // bj is always greater than bi, so removing it leaves index bi, and the merged
                // chain stored there, in place.
                chains.RemoveAt(bj);
                keep.RemoveAt(bj);
            }
            members = new List<int>[keep.Count];
            for (int i = 0; i < keep.Count; i++) members[i] = keep[i];
            return chains;
        }

        // Kropki: kreski złożone z jednego punktu.
        private static List<V> Dots(List<MagiaGlyphRecognizer.Pt> raw)
        {
            // Groups consecutive points with the same S; a group of exactly one point is a dot.
            // The same S appearing again later starts a new group.
            List<V> dots = new List<V>();
            for (int i = 0; i < raw.Count; )
            {
                int j = i;
                while (j + 1 < raw.Count && raw[j + 1].S == raw[i].S) j++;
                if (j == i) dots.Add(new V(raw[i].X, raw[i].Y));
                i = j + 1;
            }
            return dots;
        }

        // ---------------- Kreski ----------------

        private static List<List<V>> Split(List<MagiaGlyphRecognizer.Pt> raw)
        {
            // A new stroke begins whenever S differs from the previous point. The null check makes
            // the first point start a stroke whatever its S.
            List<List<V>> strokes = new List<List<V>>();
            List<V> cur = null;
            int curS = int.MinValue;
            for (int i = 0; i < raw.Count; i++)
            {
                if (cur == null || raw[i].S != curS)
                {
                    cur = new List<V>();
                    strokes.Add(cur);
                    curS = raw[i].S;
                }
                cur.Add(new V(raw[i].X, raw[i].Y));
            }
            // Single-point strokes are removed here; Dots picks them up separately from raw.
            strokes.RemoveAll(s => s.Count < 2);
            return strokes;
        }

        /// <summary>
        /// Euclidean distance.
        /// </summary>
        private static float Dist(V a, V b) { float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }

        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

        /// <summary>
        /// Open path length; the last-to-first segment is not included.
        /// </summary>
        private static float PathLen(List<V> p)
        {
            float len = 0f;
            for (int i = 1; i < p.Count; i++) len += Dist(p[i - 1], p[i]);
            return len;
        }

        // Większy wymiar ramki.
        private static float Diag(List<V> p)
        {
            // Callers always pass at least two points, so the extents are finite.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < p.Count; i++)
            {
                minX = Math.Min(minX, p[i].X);
                minY = Math.Min(minY, p[i].Y);
                maxX = Math.Max(maxX, p[i].X);
                maxY = Math.Max(maxY, p[i].Y);
            }
            return Math.Max(maxX - minX, maxY - minY);
        }

        // Równomierne próbkowanie po długości łuku.
        private static List<V> Resample(List<V> p, int n, bool closed)
        {
            // For a closed path the start is appended so the closing segment is walked as well.
            List<V> path = new List<V>(p);
            if (closed) path.Add(p[0]);
            float total = PathLen(path);
            List<V> o = new List<V>(n);
            // A zero-length path yields n copies of its first point instead of dividing by zero.
            if (total < 1e-6f)
            {
                for (int i = 0; i < n; i++) o.Add(p[0]);
                return o;
            }
            // Closed paths use total/n so the last sample stops one step short of the start and
            // does not repeat it. Open paths use total/(n−1) so the last sample lands on the end
            // point. For a length of 95 and n = 96, the open step is 1.
            float step = total / (closed ? n : n - 1);
            int seg = 1;
            float walked = 0f;
            for (int i = 0; i < n; i++)
            {
                float target = step * i;
                // Targets only grow, so the segment cursor moves forward monotonically and the
                // whole resample is linear in path length.
                while (seg < path.Count - 1 && walked + Dist(path[seg - 1], path[seg]) < target)
                {
                    walked += Dist(path[seg - 1], path[seg]);
                    seg++;
                }
                float len = Dist(path[seg - 1], path[seg]);
                // The clamp absorbs float drift at the final target; a zero-length segment
                // contributes its start point.
                float t = len > 1e-9f ? Clamp((target - walked) / len, 0f, 1f) : 0f;
                o.Add(new V(path[seg - 1].X + (path[seg].X - path[seg - 1].X) * t, path[seg - 1].Y + (path[seg].Y - path[seg - 1].Y) * t));
            }
            return o;
        }

        // ---------------- Linie ----------------

        // Odległość punktu od odcinka.
        private static float PointLine(V p, V a, V b)
        {
            // Projection onto the segment with t clamped to [0,1], so this is the distance to the
            // nearest point of the segment, not the infinite line.
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            // A degenerate segment is treated as the single point a.
            if (len2 < 1e-12f) return Dist(p, a);
            float t = Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
            return Dist(p, new V(a.X + t * dx, a.Y + t * dy));
        }

        // Usuwa wierzchołki najbliższe prostej sąsiadów, dopóki odchyłka < tol; zostawia co najmniej minKeep.
        private static List<V> Corners(List<V> poly, bool closed, float tol, int minKeep)
        {
            // Greedy simplification: each pass removes the one vertex closest to the segment
            // between its current neighbours. Neighbours wrap around for closed rings.
            List<V> p = new List<V>(poly);
            while (p.Count > minKeep)
            {
                int best = -1;
                float bestD = float.MaxValue;
                // Open polylines never lose their end points, which is what AnalyseCornerTriangle
                // relies on to find the two arms.
                int start = closed ? 0 : 1;              // końce otwartej kreski to rogi
                int end = closed ? p.Count : p.Count - 1;
                for (int i = start; i < end; i++)
                {
                    V prev = p[(i - 1 + p.Count) % p.Count];
                    V next = p[(i + 1) % p.Count];
                    float d = PointLine(p[i], prev, next);
                    if (d < bestD) { bestD = d; best = i; }
                }
                // Stops once the flattest remaining vertex is at least tol away, or when only
                // minKeep vertices remain.
                if (best < 0 || bestD >= tol) break;
                p.RemoveAt(best);
            }
            return p;
        }

        // ---------------- Diagnoza ----------------

        // Domyka kreskę, przycinając zachodzące na siebie końce. Zwraca pętlę albo null.
        private static List<V> CloseLoop(List<V> s)
        {
            // At least eight points are needed for the trimming search and the final check.
            int n = s.Count;
            if (n < 8) return null;
            float[] d = new float[n];
            // d holds cumulative arc length, used to limit how much of either end may be trimmed.
            for (int i = 1; i < n; i++) d[i] = d[i - 1] + Dist(s[i - 1], s[i]);
            float total = d[n - 1];
            if (total < 1e-6f) return null;
            // Each end may lose at most a quarter of the points, and at most 12% of the length.
            int maxTail = Math.Max(2, n / 4);
            int bh = 0, bt = n - 1;
            float bestD = Dist(s[0], s[n - 1]);
            // First tries cutting the head against the fixed last point, then cutting the tail
            // against the fixed first point; only one end is trimmed. The closest resulting end
            // pair wins.
            for (int h = 1; h < maxTail; h++)
            {
                float dist = Dist(s[h], s[n - 1]);
                if (dist < bestD && d[h] <= CloseFrac * total) { bestD = dist; bh = h; bt = n - 1; }
            }
            for (int t = n - 2; t >= n - maxTail; t--)
            {
                float dist = Dist(s[0], s[t]);
                if (dist < bestD && (total - d[t]) <= CloseFrac * total) { bestD = dist; bh = 0; bt = t; }
            }
            float span = d[bt] - d[bh];
            // A trimmed loop must close tightly (5% of the kept length); an untrimmed one may have
            // a 12% gap. Example: total 300 with ends 30 apart passes untrimmed, since 30 ≤ 36.
            float thCheck = (bh != 0 || bt != n - 1) ? OverlapGap : CloseFrac;
            // The kept part must still span at least eight points.
            if (bt - bh < 7 || bestD > thCheck * span) return null;
            if (bh != 0 || bt != n - 1) return s.GetRange(bh, bt - bh + 1);
            return s;
        }

        // Otwarty trójkąt: kreska wraca blisko początku, trzy rogi.
        private static Loop AnalyseOpenTriangle(List<V> stroke, float size)
        {
            // Accepts a single stroke that nearly returns to its start and bends at three corners,
            // as in a triangle drawn without closing.
            float ink = PathLen(stroke);
            if (ink < 1e-6f || stroke.Count < 8) return null;
            // The end-to-start gap may be at most 26% of the ink length.
            if (Dist(stroke[0], stroke[stroke.Count - 1]) > OpenGapFrac * ink) return null;
            List<V> pts = Resample(stroke, ResampleN, false);
            // The open samples are reduced as a ring, so the gap between the last and first sample
            // is treated as part of a side.
            List<V> tri = Corners(pts, true, CornerTol * size, 3);
            if (tri.Count != 3 || !IsTriangle(tri) || !OpenShapeOk(tri)) return null;
            float per = Dist(tri[0], tri[1]) + Dist(tri[1], tri[2]) + Dist(tri[2], tri[0]);
            for (int i = 0; i < 3; i++)
                if (Dist(tri[i], tri[(i + 1) % 3]) < OpenMinSide * per) return null;
            float sum = 0f, mx = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                float best = float.MaxValue;
                for (int k = 0; k < 3; k++) best = Math.Min(best, PointLine(pts[i], tri[k], tri[(k + 1) % 3]));
                sum += best;
                mx = Math.Max(mx, best);
            }
            // Every sample must lie within 10% of Size of the nearest side, and on average within
            // 4.5%. The ink must cover 72–106% of the perimeter: for sides of 100, between 216 and
            // 318.
            if (mx > OpenMaxDev * size) return null;
            if (ink < CornerMinCover * per || ink > CornerMaxCover * per) return null;
            if (sum / pts.Count > OpenFitTol * size) return null;
            Loop lp = new Loop { Size = size, Kind = GlyphKind.Triangle, Poly = tri };
            FinishPoly(lp);
            // Written as a negated comparison so a NaN radius is rejected too.
            if (!(lp.R > 1e-6f)) return null;
            return lp;
        }

        // Trójkąt z niedomkniętym rogiem: brakujący wierzchołek z przedłużenia ramion.
        private static Loop AnalyseCornerTriangle(List<V> stroke, float size)
        {
            // Handles a triangle whose last corner was left open. The missing vertex is found
            // where the two open arms meet when extended.
            float ink = PathLen(stroke);
            if (ink < 1e-6f || stroke.Count < 8) return null;
            List<V> pts = Resample(stroke, ResampleN, false);
            // Open reduction keeps both end points, so inner counts only the interior corners.
            List<V> c = Corners(pts, false, CornerTol * size, 2);
            int inner = c.Count - 2;
            List<V> tri;
            if (inner == 3)
            {
                // Three interior corners form the triangle directly, and the end pieces count as
                // overshoot.
                tri = new List<V> { c[1], c[2], c[3] };
            }
            else if (inner == 2)
            {
                V p0 = c[0], p1 = c[1], p2 = c[2], p3 = c[3];
                float ax = p0.X - p1.X, ay = p0.Y - p1.Y;
                float bx = p3.X - p2.X, by = p3.Y - p2.Y;
                float cross = ax * by - ay * bx;
                // Nearly parallel arms have no usable crossing.
                if (Math.Abs(cross) < 1e-6f * (ax * ax + ay * ay + 1e-9f)) return null;
                float ex = p2.X - p1.X, ey = p2.Y - p1.Y;
                // Solves p1 + t·a = p2 + u·b. Example: p1 = (0,0), p0 = (30,40), p2 = (100,0), p3
                // = (70,40) gives cross 2400, t = u = 1.667, and a third vertex at (50, 66.7).
                float t = (ex * by - ey * bx) / cross;
                float u = (ex * ay - ey * ax) / cross;
                // t and u of at least 1 put the crossing beyond the drawn tip of both arms, so the
                // arms are extended and never cut back.
                if (t < 1f || u < 1f) return null;
                tri = new List<V> { p1, p2, new V(p1.X + ax * t, p1.Y + ay * t) };
            }
            else return null;
            if (!IsTriangle(tri) || !OpenShapeOk(tri)) return null;
            float per = Dist(tri[0], tri[1]) + Dist(tri[1], tri[2]) + Dist(tri[2], tri[0]);
            for (int i = 0; i < 3; i++)
                if (Dist(tri[i], tri[(i + 1) % 3]) < OpenMinSide * per) return null;
            if (ink < CornerMinCover * per || ink > CornerMaxCover * per) return null;
            float sum = 0f, mx = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                float best = float.MaxValue;
                for (int k = 0; k < 3; k++) best = Math.Min(best, PointLine(pts[i], tri[k], tri[(k + 1) % 3]));
                sum += best;
                mx = Math.Max(mx, best);
            }
            if (mx > OpenMaxDev * size) return null;
            if (sum / pts.Count > OpenFitTol * size) return null;
            float longest = 0f;
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++) longest = Math.Max(longest, Dist(tri[i], tri[j]));
            // Caps the side length at 1.35×Size, so an extrapolated vertex cannot land far outside
            // the drawing's bounding box.
            if (longest > 1.35f * size) return null;
            Loop lp = new Loop { Size = size, Kind = GlyphKind.Triangle, Poly = tri };
            FinishPoly(lp);
            if (!(lp.R > 1e-6f)) return null;
            return lp;
        }

        // Trójkąt otwarty: kąty ≥ OpenMinAngle, boki w proporcji ≤ OpenMaxSideRatio.
        private static bool OpenShapeOk(List<V> t)
        {
            // A looser angle floor than IsTriangle (30° against 22°) plus a side ratio limit of
            // 3.2; a zero-length side fails.
            float mn = float.MaxValue, mx = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Angle(t[(i + 2) % 3], t[i], t[(i + 1) % 3]) < OpenMinAngle) return false;
                float d = Dist(t[i], t[(i + 1) % 3]);
                mn = Math.Min(mn, d);
                mx = Math.Max(mx, d);
            }
            return mn > 1e-6f && mx / mn <= OpenMaxSideRatio;
        }

        /// <summary>
        /// Centre is the vertex mean, and R the distance to the farthest vertex.
        /// </summary>
        private static void FinishPoly(Loop lp)
        {
            float cx = 0, cy = 0;
            for (int i = 0; i < lp.Poly.Count; i++) { cx += lp.Poly[i].X; cy += lp.Poly[i].Y; }
            lp.Cx = cx / lp.Poly.Count;
            lp.Cy = cy / lp.Poly.Count;
            float r = 0;
            for (int i = 0; i < lp.Poly.Count; i++) r = Math.Max(r, Dist(lp.Poly[i], new V(lp.Cx, lp.Cy)));
            lp.R = r;
        }

        /// <summary>
        /// Strict analysis first, then the looser fit; either result goes through Finalize before
        /// it is returned.
        /// </summary>
        private static Loop AnalyseLoop(List<V> stroke)
        {
            float diag = Diag(stroke);
            if (diag < 1e-5f) return null;
            Loop strict = AnalyseLoopStrict(stroke, diag);
            if (strict != null) { Finalize(strict); return strict; }
            Loop fit = FitLoop(stroke, diag);
            if (fit != null) Finalize(fit);
            return fit;
        }

        /// <summary>
        /// Strokes of 3–15 points are resampled to 64 so CloseLoop's eight-point minimum and
        /// quarter-length trimming have room.
        /// </summary>
        private static Loop AnalyseLoopStrict(List<V> stroke, float size)
        {
            if (stroke.Count < 16 && stroke.Count >= 3) stroke = Resample(stroke, 64, false);
            List<V> closed = CloseLoop(stroke);
            // A stroke that cannot be closed can only become an open or corner triangle in this
            // pass; open circles and rectangles are left to FitLoop.
            if (closed == null) return AnalyseOpenTriangle(stroke, size) ?? AnalyseCornerTriangle(stroke, size);
            List<V> pts = Resample(closed, ResampleN, true);

            float cx = 0, cy = 0;
            for (int i = 0; i < pts.Count; i++) { cx += pts[i].X; cy += pts[i].Y; }
            cx /= pts.Count;
            cy /= pts.Count;

            // Pole i obwód.
            float perimeter = 0, area = 0;
            // Perimeter and shoelace area over the closed samples; the absolute value makes the
            // drawing direction irrelevant.
            for (int i = 0; i < pts.Count; i++)
            {
                V a = pts[i], b = pts[(i + 1) % pts.Count];
                perimeter += Dist(a, b);
                area += a.X * b.Y - b.X * a.Y;
            }
            area = Math.Abs(area) * 0.5f;
            if (perimeter < 1e-6f || area < 1e-8f) return null;

            // 4πA/P² is 1 for a circle, about 0.785 for a square and about 0.60 for an equilateral
            // triangle, so polygons are only accepted below 0.9.
            float circularity = 4f * (float)Math.PI * area / (perimeter * perimeter);

            // Wykrywanie łamanych.
            List<V> corners = Corners(pts, true, CornerTol * size, 3);

            Loop lp = new Loop { Size = size };
            // Exactly three reduced corners with every angle at least 22° make a triangle.
            if (circularity < CircleSureCircularity && corners.Count == 3 && IsTriangle(corners))
            {
                lp.Kind = GlyphKind.Triangle;
                lp.Poly = corners;
            }
            else if (circularity < CircleSureCircularity && corners.Count == 4 && IsRect(corners))
            {
                lp.Kind = GlyphKind.Square;
                lp.Poly = corners;
            }
            else if (!((corners.Count >= 5 && circularity >= CircleMinCircularity) || circularity >= CircleSureCircularity)) return null;
            else if (RadialRms(pts) <= CircleRadialRms) lp.Kind = GlyphKind.Circle;
            else return null;

            // Obrys.
            if (lp.Poly != null)
            {
                // Polygon centre is the vertex mean and R the farthest vertex; Finalize later
                // replaces these for squares.
                float lx = 0, ly = 0;
                for (int i = 0; i < lp.Poly.Count; i++) { lx += lp.Poly[i].X; ly += lp.Poly[i].Y; }
                lp.Cx = lx / lp.Poly.Count;
                lp.Cy = ly / lp.Poly.Count;
                float r = 0;
                for (int i = 0; i < lp.Poly.Count; i++) r = Math.Max(r, Dist(lp.Poly[i], new V(lp.Cx, lp.Cy)));
                lp.R = r;
            }
            else
            {
                // Circle radius is the mean distance of the samples from their centroid.
                float r = 0;
                for (int i = 0; i < pts.Count; i++) r += Dist(pts[i], new V(cx, cy));
                lp.R = r / pts.Count;
                lp.Cx = cx; lp.Cy = cy;
            }
            if (!(lp.R > 1e-6f)) return null;
            return lp;
        }

        // Kąt wierzchołka prev–at–next w stopniach.
        private static float Angle(V prev, V at, V next)
        {
            // Interior angle from the dot product. A zero-length arm returns 0, which fails every
            // minimum-angle test.
            float ax = prev.X - at.X, ay = prev.Y - at.Y, bx = next.X - at.X, by = next.Y - at.Y;
            float la = (float)Math.Sqrt(ax * ax + ay * ay), lb = (float)Math.Sqrt(bx * bx + by * by);
            if (la < 1e-9f || lb < 1e-9f) return 0;
            return (float)(Math.Acos(Clamp((ax * bx + ay * by) / (la * lb), -1f, 1f)) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Since the angles sum to 180°, a 22° minimum also caps the largest angle at 136°.
        /// </summary>
        private static bool IsTriangle(List<V> t)
        {
            for (int i = 0; i < 3; i++)
                if (Angle(t[(i + 2) % 3], t[i], t[(i + 1) % 3]) < MinTriangleAngle) return false;
            return true;
        }

        /// <summary>
        /// Each angle must be within 90±13° and the longest side at most three times the shortest.
        /// A 200×100 outline passes, and 400×100 fails.
        /// </summary>
        private static bool IsRect(List<V> q)
        {
            float mn = float.MaxValue, mx = 0;
            for (int i = 0; i < 4; i++)
            {
                float a = Angle(q[(i + 3) % 4], q[i], q[(i + 1) % 4]);
                if (Math.Abs(a - 90f) > SquareAngleTol) return false;
                float d = Dist(q[i], q[(i + 1) % 4]);
                mn = Math.Min(mn, d);
                mx = Math.Max(mx, d);
            }
            if (mn < 1e-6f || mx / mn > RectSideRatio) return false;
            // Przeciwne boki podobnej długości i równoległe.
            float r01 = Math.Max(Dist(q[0], q[1]), Dist(q[2], q[3])) / Math.Max(1e-6f, Math.Min(Dist(q[0], q[1]), Dist(q[2], q[3])));
            float r12 = Math.Max(Dist(q[1], q[2]), Dist(q[3], q[0])) / Math.Max(1e-6f, Math.Min(Dist(q[1], q[2]), Dist(q[3], q[0])));
            if (r01 > RectOppositeRatio || r12 > RectOppositeRatio) return false;
            // Corners 0→1 are compared with 3→2 and 1→2 with 0→3; ParallelDeg ignores direction,
            // so only the pairing matters.
            if (ParallelDeg(q[0], q[1], q[3], q[2]) > RectParallelTol || ParallelDeg(q[1], q[2], q[0], q[3]) > RectParallelTol) return false;
            // Przekątne podobnej długości, boki blisko osi.
            float d02 = Dist(q[0], q[2]), d13 = Dist(q[1], q[3]);
            // Any true rectangle has equal diagonals, so a ratio below 0.92 indicates skew.
            if (Math.Min(d02, d13) < SquareDiagonalRatio * Math.Max(d02, d13)) return false;
            return Math.Abs(AxisOffsetDeg(q)) <= SquareUprightTol;
        }

        // Odchył boków czworokąta od osi, w stopniach: średnia kierunków obu par boków,
        // sprowadzona do przedziału ±45°.
        private static float AxisOffsetDeg(List<V> q)
        {
            // a0 sums the two sides running along one direction. a1 sums the other pair and is
            // turned by −90°, so both estimate the same axis. Their circular mean is then folded
            // into ±45°. A square rotated 10° gives 10, and one rotated 80° gives −10, so both
            // count as upright within 15°.
            double a0 = Math.Atan2(q[1].Y - q[0].Y + q[2].Y - q[3].Y, q[1].X - q[0].X + q[2].X - q[3].X);
            double a1 = Math.Atan2(q[2].Y - q[1].Y + q[3].Y - q[0].Y, q[2].X - q[1].X + q[3].X - q[0].X) - Math.PI / 2;
            double m = Math.Atan2(Math.Sin(a0) + Math.Sin(a1), Math.Cos(a0) + Math.Cos(a1));
            double q90 = Math.PI / 2;
            return (float)((m - Math.Round(m / q90) * q90) * 180.0 / Math.PI);
        }

        // Kąt między kierunkami dwóch odcinków, w stopniach — 0 znaczy równoległe.
        private static float ParallelDeg(V a1, V a2, V b1, V b2)
        {
            // The absolute cosine makes opposite directions count as parallel; a zero-length
            // segment reports 90° and fails any tolerance.
            double ax = a2.X - a1.X, ay = a2.Y - a1.Y, bx = b2.X - b1.X, by = b2.Y - b1.Y;
            double l = Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by);
            if (l < 1e-12) return 90f;
            double c = Math.Abs(ax * bx + ay * by) / l;
            return (float)(Math.Acos(Math.Min(1, c)) * 180.0 / Math.PI);
        }

        // Dopasowanie luźniejsze: okrąg albo najlepszy trójkąt/czworokąt z kandydatów na rogi.
        private static Loop FitLoop(List<V> stroke, float size)
        {
            // Unlike the strict pass, this accepts open strokes whose end-to-start gap is at most
            // 26% of the ink, as well as closed loops.
            if (stroke.Count < 3) return null;
            if (stroke.Count < 16) stroke = Resample(stroke, 64, false);
            List<V> closed = CloseLoop(stroke);
            bool isClosed = closed != null;
            List<V> ink0 = isClosed ? closed : stroke;
            float inkLen = PathLen(ink0);
            if (inkLen < 1e-6f) return null;
            float gap = Dist(ink0[0], ink0[ink0.Count - 1]);
            if (!isClosed && gap > OpenGapFrac * inkLen) return null;
            List<V> ink = Resample(ink0, ResampleN, isClosed);

            Loop best = null;
            float bestRms = float.MaxValue;

            float circleRel;
            Loop circle = FitCircle(ink, isClosed, size, out circleRel);
            // A circle fit with relative rms of at most 4.5% wins at once; weaker circle fits are
            // kept as a fallback and as a bar that polygons must beat.
            if (circle != null && circleRel <= CircleStrongRms) return circle;

            // Up to 12 candidate corner indices, used as the pool for triangle and quadrilateral
            // combinations.
            List<int> cand = CornerIdx(ink, 0.02f * size, 3, 12);
            List<V>[] poly = new List<V>[5];
            float[] devs = new float[5];
            for (int k = 3; k <= 4; k++)
            {
                poly[k] = BestPoly(ink, cand, k, size);
                if (poly[k] == null || poly[k].Count != k) { poly[k] = null; devs[k] = float.MaxValue; continue; }
                // devs keeps each polygon's rms, so the triangle check can compare against the
                // quadrilateral.
                Deviation(ink, poly[k], out devs[k], out _);
            }
            for (int k = 3; k <= 4; k++)
            {
                List<V> p = poly[k];
                if (p == null) continue;
                // Triangles need every angle at least 22°. Closed ones also need a side ratio of
                // at most 4.5, and open ones must pass OpenShapeOk. Quadrilaterals must pass
                // IsRect.
                if (k == 3  ? !IsTriangle(p) || (isClosed ? SideRatio3(p) > ClosedMaxSideRatio : !OpenShapeOk(p))
                            : !IsRect(p)) continue;
                float rms, mx;
                Deviation(ink, p, out rms, out mx);
                if (rms > PolyRms * size) continue;
                if (mx > (isClosed ? PolyMax : OpenMaxDev) * size) continue;
                // A triangle is dropped when a four-corner fit has under 60% of its rms error, or
                // under 95% while still shaped like a loose quadrilateral.
                if (k == 3 && devs[4] < TriangleVsQuad * rms) continue;        // czwarty róg zbędny
                if (k == 3 && poly[4] != null && devs[4] < 0.95f * rms && QuadLike(poly[4])) continue;
                // Polygon rms is normalized by half of Size to compare with the circle's relative
                // error. With Size 200 and circle rel 0.05, a polygon rms of 3 (0.03) survives,
                // while 4 (0.04) is dropped.
                if (circle != null && rms / (0.5f * size) >= PolyBeatsCircle * circleRel) continue; // brzeg obły
                float per = 0; for (int i = 0; i < k; i++) per += Dist(p[i], p[(i + 1) % k]);
                // Open shapes must cover most of their perimeter: 72% for triangles and 85% for
                // rectangles, with at most 106%. Open rectangles also need an end gap of at most
                // 13% of the perimeter.
                if (!isClosed && (inkLen < (k == 3 ? CornerMinCover : RectMinCover) * per || inkLen > CornerMaxCover * per)) continue;
                if (!isClosed && k == 4 && Dist(ink0[0], ink0[ink0.Count - 1]) > RectMaxGap * per) continue;
                // Closed loops need ink within 80–125% of the polygon perimeter.
                if (isClosed && (inkLen < 0.8f * per || inkLen > 1.25f * per)) continue; // za mało rysunku w obwodzie
                // Between a passing triangle and a passing quadrilateral, the lower rms wins; the
                // circle is returned only when neither passes.
                if (rms < bestRms)
                {
                    bestRms = rms;
                    best = new Loop { Size = size, Kind = k == 3 ? GlyphKind.Triangle : GlyphKind.Square, Poly = p };
                }
            }
            if (best != null) return best;
            if (circle != null) return circle;
            return null;
        }

        // Indeksy kandydatów na rogi: usuwa punkty najbliższe prostej sąsiadów, dopóki odchyłka < tol
        // albo zostaje ich więcej niż maxKeep.
        private static List<int> CornerIdx(List<V> ring, float tol, int minKeep, int maxKeep)
        {
            // Works on indices and always wraps around as a ring. RemoveAt keeps the indices
            // ascending, which BestPoly's span computation needs.
            List<int> keep = new List<int>(ring.Count);
            for (int i = 0; i < ring.Count; i++) keep.Add(i);
            while (keep.Count > minKeep)
            {
                int best = -1;
                float bestD = float.MaxValue;
                int n = keep.Count;
                for (int t = 0; t < n; t++)
                {
                    float d = PointLine(ring[keep[t]], ring[keep[(t - 1 + n) % n]], ring[keep[(t + 1) % n]]);
                    if (d < bestD) { bestD = d; best = t; }
                }
                // Removal continues past tol while more than maxKeep indices remain, so the result
                // holds between minKeep and maxKeep indices.
                if (best < 0 || (bestD >= tol && keep.Count <= maxKeep)) break;
                keep.RemoveAt(best);
            }
            return keep;
        }

        // Czworokąt o kątach 50–130° i bokach w proporcji ≤ 2.
        private static bool QuadLike(List<V> q)
        {
            // Looser than IsRect; it only vetoes a triangle when a plausible quadrilateral fits
            // nearly as well.
            float mn = float.MaxValue, mx = 0f;
            for (int i = 0; i < 4; i++)
            {
                float a = Angle(q[(i + 3) % 4], q[i], q[(i + 1) % 4]);
                if (a < 50f || a > 130f) return false;
                float d = Dist(q[i], q[(i + 1) % 4]);
                mn = Math.Min(mn, d);
                mx = Math.Max(mx, d);
            }
            return mn > 1e-6f && mx / mn <= 2f;
        }

        /// <summary>
        /// Longest over shortest side; a degenerate side gives 1e9, which fails any limit.
        /// </summary>
        private static float SideRatio3(List<V> t)
        {
            float mn = float.MaxValue, mx = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = Dist(t[i], t[(i + 1) % 3]);
                mn = Math.Min(mn, d);
                mx = Math.Max(mx, d);
            }
            return mn > 1e-6f ? mx / mn : 1e9f;
        }

        // Wszystkie k-kombinacje kandydatów; najmniejsza odchyłka wygrywa. Wierzchołki potem
        // z przecięcia prostych dopasowanych do środkowych części boków.
        private static List<V> BestPoly(List<V> ink, List<int> cand, int k, float size)
        {
            // Enumerates every k-subset of candidates in lexicographic order (at most 220 triples
            // or 495 quadruples from 12) and keeps the one with the lowest rms against the
            // samples.
            int n = cand.Count;
            if (n < k) return null;
            int[] idx = new int[k], best = new int[k];
            float bestRms = float.MaxValue;
            for (int i = 0; i < k; i++) idx[i] = i;
            List<V> prov = new List<V>(k);
            while (true)
            {
                prov.Clear();
                for (int i = 0; i < k; i++) prov.Add(ink[cand[idx[i]]]);
                float rms, max;
                Deviation(ink, prov, out rms, out max);
                if (rms < bestRms) { bestRms = rms; Array.Copy(idx, best, k); }
                int p = k - 1;
                while (p >= 0 && idx[p] == n - k + p) p--;
                if (p < 0) break;
                idx[p]++;
                for (int q = p + 1; q < k; q++) idx[q] = idx[q - 1] + 1;
            }

            int total = ink.Count;
            V[] lp = new V[k], ld = new V[k];
            bool[] have = new bool[k];
            for (int q = 0; q < k; q++)
            {
                int s = cand[best[q]], e = cand[best[(q + 1) % k]];
                // Sample count between consecutive chosen corners, wrapping modulo the total. With
                // s = 90, e = 10 and total 96, the span is 16. A zero span is treated as a full
                // turn.
                int span = ((e - s) % total + total) % total;
                if (span == 0) span = total;
                // A sixth of each side is trimmed at both ends (at least one sample), so the
                // rounded corners do not bend the fitted line.
                int trim = Math.Max(1, span / 6);
                List<V> seg = new List<V>();
                for (int i = trim; i <= span - trim; i++) seg.Add(ink[(s + i) % total]);
                V a = ink[s], b = ink[e];
                if (seg.Count >= 3 && FitLine(seg, out lp[q], out ld[q])) { have[q] = true; }
                else { lp[q] = a; ld[q] = new V(b.X - a.X, b.Y - a.Y); have[q] = Dist(a, b) > 1e-6f; }
            }
            List<V> verts = new List<V>(k);
            for (int i = 0; i < k; i++)
            {
                int prev = (i - 1 + k) % k;
                V fallback = ink[cand[best[i]]];
                V x;
                // Each vertex is the crossing of the lines of the sides before and after it. The
                // crossing is used only if it lies within 35% of Size of the chosen sample;
                // otherwise the sample itself is kept.
                if (have[prev] && have[i] && IntersectDir(lp[prev], ld[prev], lp[i], ld[i], out x) &&
                    Dist(x, fallback) <= 0.35f * size) verts.Add(x);
                else verts.Add(fallback);
            }
            return verts;
        }

        // Prosta najlepiej pasująca do punktów (oś główna kowariancji).
        private static bool FitLine(List<V> pts, out V p, out V d)
        {
            // Line through the mean along the principal axis of the covariance.
            int n = pts.Count;
            float mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += pts[i].X; my += pts[i].Y; }
            mx /= n; my /= n;
            float sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                float dx = pts[i].X - mx, dy = pts[i].Y - my;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            // ½·atan2(2sxy, sxx−syy) is the direction of the larger eigenvector of the 2×2
            // covariance.
            double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            p = new V(mx, my);
            d = new V((float)Math.Cos(ang), (float)Math.Sin(ang));
            // False only when every point coincides with the mean, which leaves no direction.
            return sxx + syy > 1e-9f;
        }

        // Przecięcie dwóch prostych danych punktem i kierunkiem; false dla prawie równoległych.
        private static bool IntersectDir(V p1, V d1, V p2, V d2, out V x)
        {
            // The cross product of the directions gives the sine of their angle times both
            // lengths. x stays p1 when false is returned.
            float cross = d1.X * d2.Y - d1.Y * d2.X;
            x = p1;
            float l1 = (float)Math.Sqrt(d1.X * d1.X + d1.Y * d1.Y), l2 = (float)Math.Sqrt(d2.X * d2.X + d2.Y * d2.Y);
            // Lines closer than a sine of 0.05 (about 2.9°) count as parallel.
            if (l1 < 1e-9f || l2 < 1e-9f || Math.Abs(cross) < 0.05f * l1 * l2) return false;
            float s = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            x = new V(p1.X + s * d1.X, p1.Y + s * d1.Y);
            return true;
        }

        private static bool Intersect(V a, V b, V c, V d, out V x)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, ex = d.X - c.X, ey = d.Y - c.Y;
            float denom = dx * ey - dy * ex;
            x = b;
            if (Math.Abs(denom) < 1e-6f * (Math.Abs(dx * ex) + Math.Abs(dy * ey) + 1e-9f)) return false;
            float t = ((c.X - a.X) * ey - (c.Y - a.Y) * ex) / denom;
            x = new V(a.X + t * dx, a.Y + t * dy);
            return true;
        }

        // Odchyłka punktów śladu od obrysu wielokąta: rms i maksimum.
        private static void Deviation(List<V> ink, List<V> poly, out float rms, out float max)
        {
            // Each sample's distance to the nearest side of the closed polygon, including the side
            // from last to first vertex.
            float sq = 0, mx = 0;
            int k = poly.Count;
            for (int i = 0; i < ink.Count; i++)
            {
                float best = float.MaxValue;
                for (int j = 0; j < k; j++) best = Math.Min(best, PointLine(ink[i], poly[j], poly[(j + 1) % k]));
                sq += best * best;
                if (best > mx) mx = best;
            }
            // Max(1, …) avoids dividing by zero for an empty sample list.
            rms = (float)Math.Sqrt(sq / Math.Max(1, ink.Count));
            max = mx;
        }

        // Względny rozrzut promienia po sprowadzeniu kowariancji do izotropowej (elipsa → okrąg).
        private static float RadialRms(List<V> p)
        {
            // Fewer than eight points, or a degenerate covariance, report 1, which fails the 0.075
            // limit.
            int n = p.Count;
            if (n < 8) return 1f;
            float mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += p[i].X; my += p[i].Y; }
            mx /= n; my /= n;
            float sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                float dx = p[i].X - mx, dy = p[i].Y - my;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }
            sxx /= n; sxy /= n; syy /= n;
            float tr = sxx + syy, det = sxx * syy - sxy * sxy;
            if (det < 1e-12f) return 1f;
            // For a 2×2 covariance S with r = √det and l1 = √(tr+2r), the inverse square root of S
            // is [[syy+r, −sxy], [−sxy, sxx+r]] / (r·l1). Multiplying by it maps an ellipse of
            // points onto a circle.
            float root = (float)Math.Sqrt(det);
            float l1 = (float)Math.Sqrt(tr + 2f * root);
            float vmx = (syy + root) / (root * l1), vmy = -sxy / (root * l1);
            float vsx = -sxy / (root * l1), vsy = (sxx + root) / (root * l1);
            float sum = 0, sumsq = 0;
            for (int i = 0; i < n; i++)
            {
                float dx = p[i].X - mx, dy = p[i].Y - my;
                float qmx = vmx * dx + vmy * dy, qsx = vsx * dx + vsy * dy;
                float r = (float)Math.Sqrt(qmx * qmx + qsx * qsx);
                sum += r;
                sumsq += r * r;
            }
            float mean = sum / n;
            if (mean < 1e-6f) return 1f;
            // Standard deviation of the whitened radii divided by their mean: near 0 for any
            // ellipse, larger for polygons whose radius swings between edge and corner.
            return (float)Math.Sqrt(Math.Max(0f, sumsq / n - mean * mean)) / mean;
        }

        // Okrąg (albo lekka elipsa): punkty sprowadzone do izotropowych, dopasowanie okręgu
        // metodą najmniejszych kwadratów, test kierunku obiegu i pokrycia kąta pełnego.
        private static Loop FitCircle(List<V> ink, bool isClosed, float size, out float rel)
        {
            // rel stays 1 on any early rejection; FitLoop reads it only when a circle is returned.
            rel = 1f;
            int n = ink.Count;
            if (n < 12) return null;
            float mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += ink[i].X; my += ink[i].Y; }
            mx /= n; my /= n;
            double sxx = 0, sxy = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = ink[i].X - mx, dy = ink[i].Y - my;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }
            sxx /= n; sxy /= n; syy /= n;
            double tr = sxx + syy, det = sxx * syy - sxy * sxy;
            if (det < 1e-12) return null;
            double disc = Math.Sqrt(Math.Max(0d, tr * tr / 4d - det));
            // The eigenvalues of the covariance; the square root of their ratio is the ellipse's
            // axis ratio, limited to 1.4.
            double big = tr / 2d + disc, small = tr / 2d - disc;
            if (small < 1e-12 || Math.Sqrt(big / small) > EllipseMaxAspect) return null;
            double root = Math.Sqrt(det), t = Math.Sqrt(tr + 2d * root);
            // Pierwiastek kowariancji i jego odwrotność.
            double fxx = (sxx + root) / t, fxy = sxy / t, fyy = (syy + root) / t;
            double wxx = (syy + root) / (root * t), wyy = (sxx + root) / (root * t), wxy = -sxy / (root * t);
            double[] w = new double[n * 2];
            for (int i = 0; i < n; i++)
            {
                double dx = ink[i].X - mx, dy = ink[i].Y - my;
                w[2 * i] = wxx * dx + wxy * dy;
                w[2 * i + 1] = wxy * dx + wyy * dy;
            }
            double su = 0, sv = 0, suu = 0, svv = 0, suv = 0, sr = 0, sur = 0, svr = 0;
            for (int i = 0; i < n; i++)
            {
                double u = w[2 * i], v = w[2 * i + 1], rr = u * u + v * v;
                su += u; sv += v;
                suu += u * u; svv += v * v; suv += u * v;
                sr += rr; sur += u * rr; svr += v * rr;
            }
            // Least-squares system for u² + v² = A·u + B·v + C over the whitened points.
            double[,] m = { { suu, suv, su }, { suv, svv, sv }, { su, sv, n } };
            double[] rhs = { sur, svr, sr };
            double[] sol;
            if (!Solve3(m, rhs, out sol)) return null;
            // The centre is (A/2, B/2), and r² = C + ox² + oy².
            double ox = sol[0] / 2d, oy = sol[1] / 2d;
            double r2 = sol[2] + ox * ox + oy * oy;
            if (r2 <= 1e-9) return null;
            double rad = Math.Sqrt(r2);
            double err = 0;
            double[] ang = new double[n];
            for (int i = 0; i < n; i++)
            {
                double du = w[2 * i] - ox, dv = w[2 * i + 1] - oy;
                double d = Math.Sqrt(du * du + dv * dv) - rad;
                err += d * d;
                ang[i] = Math.Atan2(dv, du);
            }
            // rms radial residual divided by the radius must be at most 9%.
            rel = (float)(Math.Sqrt(err / n) / rad);
            if (rel > CircleFitRms) return null;

            // Kierunek obiegu: mało kroków wstecz i pokrycie około jednego pełnego obrotu.
            double sweep = 0;
            // Sum of wrapped angle steps around the fitted centre. The closing step from last to
            // first sample is not included, so a closed 96-sample loop sums to about 0.99 turns.
            for (int i = 1; i < n; i++) sweep += Wrap(ang[i] - ang[i - 1]);
            double sign = sweep >= 0 ? 1 : -1;
            int back = 0;
            for (int i = 1; i < n; i++) if (Wrap(ang[i] - ang[i - 1]) * sign < -0.15) back++;
            // At most 8% of the steps may go backwards by more than 0.15 rad (7 of 96).
            if (back > n * 0.08) return null;
            double turns = Math.Abs(sweep) / (2 * Math.PI);
            // Between 0.8 and 1.25 turns, so a 90% arc passes but a double loop does not.
            if (turns < 0.8f || turns > 1.25) return null;

            // Centre mapped back from whitened coordinates through the covariance square root.
            float cx = (float)(mx + fxx * ox + fxy * oy), cy = (float)(my + fxy * ox + fyy * oy);
            float r = 0f;
            for (int i = 0; i < n; i++) r += Dist(ink[i], new V(cx, cy));
            r /= n;
            // The radius is recomputed in input units. It must be 20–80% of Size, and a round
            // circle sits near 50%, since Size is then its diameter.
            if (r < 0.2f * size || r > 0.8f * size) return null;
            return new Loop { Size = size, Kind = GlyphKind.Circle, Cx = cx, Cy = cy, R = r };
        }

        // Kąt sprowadzony do (−π, π].
        private static double Wrap(double d)
        {
            // Loops handle any number of whole turns, not just one.
            const double pi = Math.PI;
            while (d > pi) d -= 2 * pi;
            while (d < -pi) d += 2 * pi;
            return d;
        }

        // 3×3 Gauss z wyborem elementu głównego; false, gdy macierz osobliwa.
        private static bool Solve3(double[,] a, double[] b, out double[] x)
        {
            // Gauss–Jordan with partial pivoting: each pivot column is cleared in every other row,
            // so the diagonal alone gives the solution.
            x = new double[3];
            double[,] m = new double[3, 4];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) m[r, c] = a[r, c];
                m[r, 3] = b[r];
            }
            for (int c = 0; c < 3; c++)
            {
                int p = c;
                for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                // A pivot below 1e-12 means the matrix is singular, and FitCircle gives up.
                if (Math.Abs(m[p, c]) < 1e-12) return false;
                if (p != c) for (int k = 0; k < 4; k++) { double t = m[c, k]; m[c, k] = m[p, k]; m[p, k] = t; }
                for (int r = 0; r < 3; r++)
                {
                    if (r == c) continue;
                    double f = m[r, c] / m[c, c];
                    for (int k = c; k < 4; k++) m[r, k] -= f * m[c, k];
                }
            }
            for (int c = 0; c < 3; c++) x[c] = m[c, 3] / m[c, c];
            return true;
        }

        // Czworokąt: prostuje do prostokąta o średnim kierunku boków, a obok zapisuje wersję
        // wyrównaną do najbliższej osi, proporcje i kąt dłuższego boku w [0, π).
        private static void Finalize(Loop lp)
        {
            // Only four-corner squares are changed; triangles and circles pass through untouched.
            if (lp.Kind == GlyphKind.Square && lp.Poly != null && lp.Poly.Count == 4)
            {
                List<V> src = lp.Poly;
                float cx = 0, cy = 0;
                for (int i = 0; i < 4; i++) { cx += src[i].X; cy += src[i].Y; }
                cx /= 4; cy /= 4;
                // Same paired-side circular mean as AxisOffsetDeg, but not folded, so mean is the
                // actual drawn direction.
                double a1 = Math.Atan2(src[1].Y - src[0].Y + src[2].Y - src[3].Y, src[1].X - src[0].X + src[2].X - src[3].X);
                double a0 = Math.Atan2(src[2].Y - src[1].Y + src[3].Y - src[0].Y, src[2].X - src[1].X + src[3].X - src[0].X) - Math.PI / 2;
                double mean = Math.Atan2(Math.Sin(a1) + Math.Sin(a0), Math.Cos(a1) + Math.Cos(a0));
                float c = (float)Math.Cos(mean), s = (float)Math.Sin(mean);
                float lu = 0, lv = 0;
                for (int i = 0; i < 4; i++)
                {
                    float dx = src[i].X - cx, dy = src[i].Y - cy;
                    // Mean absolute projections of the corners onto the mean direction and its
                    // normal give the half width lu and half height lv of a fitted rectangle.
                    lu += Math.Abs(dx * c + dy * s);
                    lv += Math.Abs(-dx * s + dy * c);
                }
                lu /= 4f; lv /= 4f;
                if (lu < 1e-6f || lv < 1e-6f) return;
                // Poly becomes an exact rectangle at the drawn angle, and R becomes its
                // half-diagonal.
                lp.Poly = new List<V> { new V(cx - lu * c + lv * s, cy - lu * s - lv * c), new V(cx + lu * c + lv * s, cy + lu * s - lv * c), new V(cx + lu * c - lv * s, cy + lu * s + lv * c), new V(cx - lu * c - lv * s, cy - lu * s + lv * c) };
                lp.Cx = cx; lp.Cy = cy; lp.R = (float)Math.Sqrt(lu * lu + lv * lv);

                // Same fitting with the direction snapped to the nearest multiple of 90°.
                double axis = Math.Round(mean / (Math.PI / 2)) * (Math.PI / 2);
                float ac = (float)Math.Cos(axis), sn = (float)Math.Sin(axis);
                float uu = 0, uv = 0;
                for (int i = 0; i < 4; i++)
                {
                    float dx = src[i].X - cx, dy = src[i].Y - cy;
                    uu += Math.Abs(dx * ac + dy * sn);
                    uv += Math.Abs(-dx * sn + dy * ac);
                }
                // For a 200×100 rectangle rotated 10°, the upright projections give uu ≈ 98.5 and
                // uv ≈ 49.2, so Aspect ≈ 2.0 and Angle is 0.
                uu /= 4f; uv /= 4f;
                // On a degenerate projection Finalize returns early, leaving Upright null and
                // Aspect at 1.
                if (uu < 1e-6f || uv < 1e-6f) return;
                lp.Upright = new List<V> { new V(cx - uu * ac + uv * sn, cy - uu * sn - uv * ac), new V(cx + uu * ac + uv * sn, cy + uu * sn - uv * ac), new V(cx + uu * ac - uv * sn, cy + uu * sn + uv * ac), new V(cx - uu * ac - uv * sn, cy - uu * sn + uv * ac) };
                lp.Aspect = Math.Max(uu, uv) / Math.Min(uu, uv);
                // Angle follows whichever upright axis is longer and is folded into [0, π).
                double a = uu >= uv ? axis : axis + Math.PI / 2;
                lp.Angle = (float)Math.Atan2(Math.Sin(a), Math.Cos(a));
                if (lp.Angle < 0) lp.Angle += (float)Math.PI;
                if (lp.Angle >= (float)Math.PI) lp.Angle -= (float)Math.PI;
            }
        }

        // Idealny obrys jako zamknięta polilinia: okrąg z 48 odcinków, wielokąt (wyprostowany, jeśli jest).
        private static float[] IdealOf(Loop lp)
        {
            // The circle is drawn with 48 segments, and its first point is repeated as the 49th.
            if (lp.Kind == GlyphKind.Circle)
            {
                float[] r = new float[98];
                for (int i = 0; i <= 48; i++) { double a = i * 2 * Math.PI / 48; r[2 * i] = lp.Cx + (float)Math.Cos(a) * lp.R; r[2 * i + 1] = lp.Cy + (float)Math.Sin(a) * lp.R; }
                return r;
            }
            if (lp.Poly == null || lp.Poly.Count < 3) return null;
            // The upright version is preferred, so a slightly rotated square yields an
            // axis-aligned ideal.
            List<V> poly = lp.Upright ?? lp.Poly;
            float[] outline = new float[(poly.Count + 1) * 2];
            for (int i = 0; i <= poly.Count; i++) { V p = poly[i % poly.Count]; outline[2 * i] = p.X; outline[2 * i + 1] = p.Y; }
            return outline;
        }

        // ---------------- Wypełnienie i predykaty ----------------

        private static float InsideFraction(List<V> s, Loop lp)
        {
            // Share of the stroke's points inside; callers always pass at least two points.
            int inside = 0;
            for (int i = 0; i < s.Count; i++) if (Inside(s[i], lp)) inside++;
            return (float)inside / s.Count;
        }

        private static bool Inside(V p, Loop lp)
        {
            // Circle: inside when within 1.12·R of the centre.
            if (lp.Poly == null) return Dist(p, new V(lp.Cx, lp.Cy)) <= lp.R * InsideGrow;
            bool inner = false;
            int k = lp.Poly.Count;
            // Obrys rozszerzony od środka o InsideGrow, by trafić kreski przylegające do krawędzi.
            V[] gp = new V[k];
            // Polygon vertices are pushed out 12% from the centre; a square with half side 50
            // grows to 56.
            for (int i = 0; i < k; i++) gp[i] = new V(lp.Cx + (lp.Poly[i].X - lp.Cx) * InsideGrow, lp.Cy + (lp.Poly[i].Y - lp.Cy) * InsideGrow);
            for (int i = 0, j = k - 1; i < k; j = i++)
            {
                // Even-odd ray casting: each grown edge crossed by a horizontal ray to the right
                // of p flips the result.
                if ((gp[i].Y > p.Y) != (gp[j].Y > p.Y) &&
                    p.X < (gp[j].X - gp[i].X) * (p.Y - gp[i].Y) / (gp[j].Y - gp[i].Y) + gp[i].X) inner = !inner;
            }
            return inner;
        }

        // ---------------- Pentagram ----------------

        private static readonly float[] s_starTol = { 1.0f, 1.7f, 2.5f };

        /// <summary>
        /// More than six strokes is never a star. Corner reduction is retried at 1.0, 1.7 and 2.5
        /// times CornerTol (6%, 10.2% and 15% of Size), and the first success wins.
        /// </summary>
        private static Result TryPentagram(List<List<V>> strokes)
        {
            if (strokes.Count > 6) return null;
            for (int t = 0; t < s_starTol.Length; t++)
            {
                Result r = TryPentagramTol(strokes, s_starTol[t]);
                if (r != null) return r;
            }
            return null;
        }

        // Pięć długich odcinków, pięć końców na okręgu co ~72°, boki łączą co drugi koniec.
        private static Result TryPentagramTol(List<List<V>> strokes, float tolMul)
        {
            // Size is the larger side of the box around all strokes together.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var s in strokes) foreach (var p in s)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
            float size = Math.Max(maxX - minX, maxY - minY);
            if (size < 1e-5f) return null;

            List<Seg> segs = new List<Seg>();
            foreach (var s in strokes)
            {
                List<V> closed = CloseLoop(s);
                bool isClosed = closed != null;
                // Closed strokes are resampled and reduced as rings; open ones keep their ends.
                // Each remaining polyline piece becomes a segment.
                List<V> ink = Corners(isClosed ? Resample(closed, ResampleN, true) : s, isClosed, CornerTol * tolMul * size, 2);
                int segCount = isClosed ? ink.Count : ink.Count - 1;
                for (int i = 0; i < segCount; i++) segs.Add(new Seg { A = ink[i], B = ink[(i + 1) % ink.Count] });
            }
            // Pieces shorter than a quarter of Size are ignored; exactly five long pieces must
            // remain.
            segs.RemoveAll(g => Dist(g.A, g.B) < 0.25f * size);
            if (segs.Count != 5) return null;

            // Końce bliżej niż 18% rozmiaru to ten sam wierzchołek.
            List<V> tips = new List<V>();
            // Segment ends within 18% of Size count as the same tip, and exactly five tips must
            // result.
            float merge = 0.18f * size;
            foreach (var s in segs) { AddTip(tips, s.A, merge); AddTip(tips, s.B, merge); }
            if (tips.Count != 5) return null;

            float cx = 0, cy = 0;
            foreach (var t in tips) { cx += t.X; cy += t.Y; }
            cx /= 5; cy /= 5;
            float meanR = 0;
            foreach (var t in tips) meanR += Dist(t, new V(cx, cy));
            meanR /= 5;
            if (meanR < 1e-6f) return null;
            // Every tip must lie within 22% of the mean tip radius from the tip centroid.
            float radTol = 0.22f * meanR;
            float[] ang = new float[5];
            int[] order = new int[5];
            for (int i = 0; i < 5; i++)
            {
                if (Math.Abs(Dist(tips[i], new V(cx, cy)) - meanR) > radTol) return null;
                ang[i] = (float)Math.Atan2(tips[i].Y - cy, tips[i].X - cx);
                order[i] = i;
            }
            Array.Sort(order, (a, b) => ang[a].CompareTo(ang[b]));
            for (int i = 0; i < 5; i++)
            {
                float gap = ang[order[(i + 1) % 5]] - ang[order[i]];
                if (gap < 0) gap += (float)(2 * Math.PI);
                // Gaps between angle-sorted tips must be 72±24°, so 48° to 96°.
                if (Math.Abs(gap * 180 / Math.PI - 72) > 24) return null;
            }
            // Boki łączą co drugi wierzchołek w kolejności kątowej, każda para tylko raz.
            int[] rank = new int[5];
            // rank is each tip's position in angular order.
            for (int i = 0; i < 5; i++) rank[order[i]] = i;
            bool[] hasEdge = new bool[5];
            foreach (var g in segs)
            {
                int a = TipIndex(tips, g.A, merge), b = TipIndex(tips, g.B, merge);
                if (a < 0 || b < 0) return null;
                // A star chord skips one tip, so the rank difference is 2 or 3 mod 5; 1 or 4 would
                // be a pentagon side.
                int d = (rank[a] - rank[b] + 5) % 5;
                if (d != 2 && d != 3) return null;
                // (ra+rb) mod 5 gives each of the five chords a distinct key, so a repeated chord
                // is caught.
                int key = (rank[a] + rank[b]) % 5;
                if (hasEdge[key]) return null;
                hasEdge[key] = true;
            }
            float[] ideal = new float[12];
            // Ideal visits the tips at ranks 0, 2, 4, 1, 3 and back to 0, the order a star is
            // drawn in one line.
            for (int i = 0; i < 6; i++) { V p = tips[order[(2 * i) % 5]]; ideal[2 * i] = p.X; ideal[2 * i + 1] = p.Y; }
            return new Result { Kind = GlyphKind.Pentagram, Cx = cx, Cy = cy, R = meanR, Ideal = ideal };
        }

        /// <summary>
        /// A point becomes a new tip only if no existing tip lies within merge.
        /// </summary>
        private static void AddTip(List<V> tips, V p, float merge)
        {
            if (TipIndex(tips, p, merge) < 0) tips.Add(p);
        }

        /// <summary>
        /// Returns the first tip within merge, so insertion order decides ties.
        /// </summary>
        private static int TipIndex(List<V> tips, V p, float merge)
        {
            for (int i = 0; i < tips.Count; i++)
                if (Dist(tips[i], p) <= merge) return i;
            return -1;
        }

        // Kontur symbolu jako jedna zamknięta polilinia w promieniu 0.5 wokół środka.
        public static List<float[]> Outline(GlyphKind kind) { return Outline(kind, 1f); }
        /// <summary>
        /// Templates in unit space centred at 0; every point lies within radius 0.5, and each
        /// polyline repeats its first point at the end.
        /// </summary>
        public static List<float[]> Outline(GlyphKind kind, float aspect)
        {
            List<float[]> lines = new List<float[]>();
            switch (kind)
            {
                case GlyphKind.Circle:
                    lines.Add(Ring(48, 0.5f));
                    break;
                case GlyphKind.Square:
                    // Prostokąt o proporcjach aspect (najwyżej 4), wpisany w okrąg o promieniu 0.5.
                    if (aspect > 1.0001f)
                    {
                        // Width over height equals aspect, capped at 4, with the corners on the
                        // 0.5 circle. For aspect 2, the diagonal is √5, the half width 0.447 and
                        // the half height 0.224.
                        float aspect_ratio = Math.Min(aspect, 4f), diagonal = (float)Math.Sqrt(1 + aspect_ratio * aspect_ratio);
                        float half_width = 0.5f * aspect_ratio / diagonal, half_height = 0.5f / diagonal;
                        lines.Add(new float[] { -half_width, -half_height, half_width, -half_height, half_width, half_height, -half_width, half_height, -half_width, -half_height });
                    }
                    else
                        lines.Add(PolyRing(4, 0.5f, (float)Math.PI / 4));
                    break;
                case GlyphKind.Triangle:
                    // Triangle with its first vertex at angle π/2.
                    lines.Add(PolyRing(3, 0.5f, (float)(Math.PI / 2)));
                    break;
                case GlyphKind.Pentagram:
                    float[] star = new float[12];
                    // Same skip-one tip order as the recognized pentagram ideal.
                    int[] order = { 0, 2, 4, 1, 3, 0 };
                    for (int i = 0; i < 6; i++)
                    {
                        double a = Math.PI / 2 + order[i] * 2 * Math.PI / 5;
                        star[2 * i] = (float)(Math.Cos(a) * 0.5);
                        star[2 * i + 1] = (float)(Math.Sin(a) * 0.5);
                    }
                    lines.Add(star);
                    break;
            }
            return lines;
        }

        // ---------------- Autotest ----------------

        // Zwraca false i listę nazw nieudanych przypadków.
        internal static bool SelfTest(out string bad)
        {
            // Runs Classify on synthetic drawings and appends a name for each case whose result
            // differs from what is expected.
            StringBuilder bld = new StringBuilder();
            if (Classify(Poly(64, 100, 0, 1, true)).Kind != GlyphKind.Circle) bld.Append("koło ");
            if (Classify(Dense(Ngon(3, 100, (float)(Math.PI / 2)))).Kind != GlyphKind.Triangle) bld.Append("trójkąt ");
            if (Classify(Dense(Ngon(4, 100, (float)(Math.PI / 4)))).Kind != GlyphKind.Square) bld.Append("kwadrat ");
            // Ngon with start 0 puts the corners on the axes, a diamond, which must not count as a
            // square. The next check expects MagiaGlyphRecognizer to name it Ingwaz.
            if (Classify(Dense(Ngon(4, 100, 0))).Kind != GlyphKind.None) bld.Append("kwadrat45NieKwadrat ");
            MagiaGlyphRecognizer.EnsureDefaults();
            MagiaGlyphRecognizer.Result r45 = MagiaGlyphRecognizer.Recognize(Dense(Ngon(4, 100, 0)));
            if (!r45.Ok || r45.Name != "Ingwaz") bld.Append("kwadrat45Ingwaz ");
            // Lekko obrócony kwadrat: ideał wyprostowany do osi.
            foreach (float ang in new float[] { -10f, 10f, 14f })
            {
                Result dyn = Classify(Dense(RectRing(100, 100, ang * (float)Math.PI / 180f)));
                // The ideal for rotations of −10, 10 and 14° must be upright: its first edge is
                // horizontal or vertical within 0.001.
                bool upright = dyn.Kind == GlyphKind.Square && dyn.Ideal != null && dyn.Ideal.Length == 10
                    && (System.Math.Abs(dyn.Ideal[0] - dyn.Ideal[2]) <= 1e-3f || System.Math.Abs(dyn.Ideal[1] - dyn.Ideal[3]) <= 1e-3f);
                if (!upright) bld.Append("kwadratObrot" + ang + " ");
            }
            // Mocno obrócony kwadrat nie jest kwadratem.
            foreach (float ang in new float[] { 20f, 30f, 45f, 60f })
            { if (Classify(Dense(RectRing(100, 100, ang * (float)Math.PI / 180f))).Kind == GlyphKind.Square) bld.Append("kwadratKrzywo" + ang + " "); }

            // Pentagram rysowany jedną kreską.
            List<MagiaGlyphRecognizer.Pt> star;
            List<V> five = Ngon(5, 100, (float)(Math.PI / 2));
            int[] ord = { 0, 2, 4, 1, 3, 0 };
            List<V> starPts = new List<V>();
            // A single stroke visiting the pentagon's corners in skip-one order draws the star.
            for (int i = 0; i < 6; i++) starPts.Add(five[ord[i]]);
            star = Dense(starPts);
            if (Classify(star).Kind != GlyphKind.Pentagram) bld.Append("pentagram ");
            if (Classify(Dense(Ngon(5, 100, (float)(Math.PI / 2)))).Kind == GlyphKind.Pentagram) bld.Append("pieciokat ");
            // Upright rhombi 200 tall and 96, 120 or 150 wide must not match any shape.
            foreach (float scale in new float[] { 0.48f, 0.6f, 0.75f }) if (Classify(Dense(new List<V> { new V(0.5f * scale * 200, 200), new V(1f * scale * 200, 100), new V(0.5f * scale * 200, 0), new V(0f, 100), new V(0.5f * scale * 200, 200) })).Kind != GlyphKind.None) bld.Append("romb" + scale + " ");
            List<V> three = Ngon(3, 100, (float)(Math.PI / 2));
            List<MagiaGlyphRecognizer.Pt> open = Dense(three);
            // A triangle with its last 14% of points removed must still be found.
            if (Classify(open.GetRange(0, (int)(open.Count * 0.86f))).Kind != GlyphKind.Triangle) bld.Append("trojkatOtwarty ");
            // Trzy rogi bez zagęszczenia, koniec blisko początku.
            List<MagiaGlyphRecognizer.Pt> nearClosed = new List<MagiaGlyphRecognizer.Pt>();
            // Only four raw points: three corners and an end point offset by (4,−6) from the
            // start; AnalyseLoopStrict resamples them to 64.
            for (int i = 0; i < 3; i++) nearClosed.Add(new MagiaGlyphRecognizer.Pt(three[i].X, three[i].Y, 0));
            nearClosed.Add(new MagiaGlyphRecognizer.Pt(three[0].X + 4, three[0].Y - 6, 0));
            if (Classify(nearClosed).Kind != GlyphKind.Triangle) bld.Append("trojkatTrzyRogi ");
            // Dwa boki nie domykają pętli.
            if (Classify(Dense(new List<V> { new V(0, 0), new V(50, 100), new V(100, 0) })).Kind != GlyphKind.None) bld.Append("dwaBoki ");
            if (Classify(Dense(new List<V> { new V(0, 100), new V(100, 100), new V(0, 0), new V(100, 0) })).Kind != GlyphKind.None) bld.Append("Z ");
            Result r = Classify(Dense(RectRing(200, 100, 0)));
            // A 200×100 rectangle must give Aspect 2 within 0.15 and a five-point ideal.
            if (r.Kind != GlyphKind.Square || System.Math.Abs(r.Aspect - 2f) > 0.15f || r.Ideal == null || r.Ideal.Length != 10) bld.Append("prostokat2 ");
            Result r21 = Classify(Dense(RectRing(240, 100, 0.17f)));
            if (r21.Kind != GlyphKind.Square || System.Math.Abs(r21.Aspect - 2.4f) > 0.2f) bld.Append("prostokatObrocony ");
            // A 240×100 rectangle at about 30° must not be a square, while the one at about 10°
            // must, with aspect 2.4.
            if (Classify(Dense(RectRing(240, 100, 0.52f))).Kind == GlyphKind.Square) bld.Append("prostokatKrzywo ");
            // A 4:1 outline exceeds RectSideRatio; a trapezoid and a parallelogram must also be
            // rejected.
            if (Classify(Dense(RectRing(400, 100, 0))).Kind != GlyphKind.None) bld.Append("zaWasky ");
            if (Classify(Dense(new List<V> { new V(0, 0), new V(200, 0), new V(150, 100), new V(50, 100), new V(0, 0) })).Kind != GlyphKind.None) bld.Append("trapez ");
            if (Classify(Dense(new List<V> { new V(0, 0), new V(200, 0), new V(260, 100), new V(60, 100), new V(0, 0) })).Kind != GlyphKind.None) bld.Append("rownolegloboki ");
            // Cztery osobne boki z naddatkami i niedoborami na końcach.
            List<MagiaGlyphRecognizer.Pt> sides = new List<MagiaGlyphRecognizer.Pt>();
            List<V> rect = RectRing(200, 120, 0.2f);
            // Four separate strokes, each a rectangle side extended or shortened at its ends by a
            // few percent of its length; they must chain into a square with aspect about 200/120.
            float[] ov = { 0.05f, -0.04f, 0.06f, -0.03f };
            for (int k = 0; k < 4; k++)
            {
                V a = rect[k], b = rect[k + 1];
                List<MagiaGlyphRecognizer.Pt> seg = Dense(new List<V> { new V(a.X - (b.X - a.X) * ov[k], a.Y - (b.Y - a.Y) * ov[k]), new V(b.X + (b.X - a.X) * ov[(k + 1) % 4], b.Y + (b.Y - a.Y) * ov[(k + 1) % 4]) });
                for (int i = 0; i < seg.Count; i++) sides.Add(new MagiaGlyphRecognizer.Pt(seg[i].X, seg[i].Y, k));
            }
            Result four = Classify(sides);
            if (four.Kind != GlyphKind.Square || System.Math.Abs(four.Aspect - 200f / 120) > 0.2f) bld.Append("czteryBoki ");
            // Niedomknięty prostokąt.
            List<MagiaGlyphRecognizer.Pt> open4 = Dense(RectRing(200, 100, 0));
            // A rectangle with the last 8% and a circle with the last 10% of points removed must
            // still be recognized.
            if (Classify(open4.GetRange(0, (int)(open4.Count * 0.92f))).Kind != GlyphKind.Square) bld.Append("prostokatOtwarty ");
            // Niedomknięty okrąg.
            List<MagiaGlyphRecognizer.Pt> arc = Poly(64, 100, 0, 1, true);
            if (Classify(arc.GetRange(0, (int)(arc.Count * 0.9f))).Kind != GlyphKind.Circle) bld.Append("kolkoOtwarte ");
            // Okrąg z dwóch łuków.
            List<MagiaGlyphRecognizer.Pt> chained = new List<MagiaGlyphRecognizer.Pt>();
            // Point 32 belongs to both strokes, so the two arcs share an end and chain into one
            // circle.
            for (int i = 0; i <= 32; i++) chained.Add(new MagiaGlyphRecognizer.Pt(arc[i].X, arc[i].Y, 0));
            for (int i = 32; i < arc.Count; i++) chained.Add(new MagiaGlyphRecognizer.Pt(arc[i].X, arc[i].Y, 1));
            if (Classify(chained).Kind != GlyphKind.Circle) bld.Append("kolkoZDwochLukow ");
            // Kontur prostokąta 2:1 mieści się w promieniu 0.5.
            List<float[]> rectOut = Outline(GlyphKind.Square, 2);
            // The 2:1 outline must keep its width-to-height ratio and stay inside radius 0.5.
            if (System.Math.Abs(System.Math.Abs(rectOut[0][2] - rectOut[0][0]) / System.Math.Abs(rectOut[0][5] - rectOut[0][3]) - 2f) > 0.01f) bld.Append("konturProstokata ");
            for (int i = 0; i + 1 < rectOut[0].Length; i += 2) if (System.Math.Sqrt(rectOut[0][i] * rectOut[0][i] + rectOut[0][i + 1] * rectOut[0][i + 1]) > 0.5001) bld.Append("konturProstokataR ");
            // Ideały.
            Result circ = Classify(Poly(64, 100, 0, 1, true));
            // The circle ideal must have at least ten points, the first about 100 from the origin;
            // the triangle ideal must have four points and the star six.
            if (circ.Ideal == null || circ.Ideal.Length < 20 || System.Math.Abs(System.Math.Sqrt(circ.Ideal[0] * circ.Ideal[0] + circ.Ideal[1] * circ.Ideal[1]) - 100) > 3) bld.Append("idealKolo ");
            Result tri = Classify(Dense(Ngon(3, 100, (float)(Math.PI / 2))));
            if (tri.Ideal == null || tri.Ideal.Length != 8) bld.Append("idealTrojkat ");
            Result starRes = Classify(star);
            if (starRes.Ideal == null || starRes.Ideal.Length != 12) bld.Append("idealGwiazda ");
            // Runy nie są kształtami.
            List<float[][]> runes = new List<float[][]>(MagiaRuneGlyphTable.Strokes);
            runes.AddRange(MagiaRuneGlyphTable.BindStrokes);
            for (int ri = 0; ri < runes.Count; ri++)
            {
                List<MagiaGlyphRecognizer.Pt> norm210 = new List<MagiaGlyphRecognizer.Pt>();
                for (int s = 0; s < runes[ri].Length; s++)
                {
                    List<V> stroke = new List<V>();
                    for (int i = 0; i + 1 < runes[ri][s].Length; i += 2) stroke.Add(new V(runes[ri][s][i] * 200, runes[ri][s][i + 1] * 200));
                    List<MagiaGlyphRecognizer.Pt> dense = Dense(stroke);
                    for (int i = 0; i < dense.Count; i++) norm210.Add(new MagiaGlyphRecognizer.Pt(dense[i].X, dense[i].Y, s));
                }
                if (Classify(norm210).Kind != GlyphKind.None) bld.Append("runa" + ri + " ");
            }
            // Kreska wewnątrz okręgu trafia do wypełnienia.
            List<MagiaGlyphRecognizer.Pt> merged = Poly(64, 100, 0, 1, true);
            // A three-point stroke inside the circle must become exactly one fill entry: (30,0)
            // maps to 0.15 and (30,40) to y 0.2, the entry's fourth value.
            merged.Add(new MagiaGlyphRecognizer.Pt(30, 0, 2));
            merged.Add(new MagiaGlyphRecognizer.Pt(30, 40, 2));
            merged.Add(new MagiaGlyphRecognizer.Pt(-20, 40, 2));
            Result markT = Classify(merged);
            if (markT.Kind != GlyphKind.Circle || markT.Inner.Count != 1 || System.Math.Abs(markT.Inner[0][0] - 0.15f) > 0.01f || System.Math.Abs(markT.Inner[0][3] - 0.2f) > 0.01f) bld.Append("wSrodku ");
            // Kreska poza okręgiem odrzuca rysunek.
            List<MagiaGlyphRecognizer.Pt> merged2 = Poly(64, 100, 0, 1, true);
            // A stroke far outside the circle must reject the whole drawing.
            merged2.Add(new MagiaGlyphRecognizer.Pt(300, 0, 2));
            merged2.Add(new MagiaGlyphRecognizer.Pt(320, 40, 2));
            if (Classify(merged2).Kind != GlyphKind.None) bld.Append("poza ");
            // Zapis i odczyt wypełnienia.
            List<float[]> reades = MagiaGlyphData.Unpack(MagiaGlyphData.Pack(markT.Inner));
            if (reades.Count != 1 || System.Math.Abs(reades[0][0] - 0.15f) > 0.001f) bld.Append("zapis ");
            if (MagiaGlyphData.Unpack(new byte[] { 3, 255, 1, 2 }).Count != 0 || MagiaGlyphData.Unpack(null).Count != 0) bld.Append("smieci ");
            foreach (GlyphKind gk in new GlyphKind[] { GlyphKind.Triangle, GlyphKind.Circle, GlyphKind.Square, GlyphKind.Pentagram })
            {
                // Each template must be one closed polyline inside radius 0.5.
                List<float[]> io = Outline(gk);
                if (io.Count != 1) { bld.Append("kontur" + gk + " "); continue; }
                float[] f2 = io[0]; int np = f2.Length / 2;
                if (System.Math.Abs(f2[0] - f2[2 * np - 2]) > 0.0001f || System.Math.Abs(f2[1] - f2[2 * np - 1]) > 0.0001f) bld.Append("konturZamk" + gk + " ");
                for (int i = 0; i < np; i++) if (System.Math.Sqrt(f2[2 * i] * f2[2 * i] + f2[2 * i + 1] * f2[2 * i + 1]) > 0.5001) bld.Append("konturR" + gk + " ");
            }
            bad = bld.ToString().Trim();
            return bad.Length == 0;
        }

        /// <summary>
        /// Closed five-point rectangle centred at the origin and rotated by rot radians.
        /// </summary>
        private static List<V> RectRing(float w, float h, float rot)
        {
            float c = (float)Math.Cos(rot), s = (float)Math.Sin(rot);
            float[,] q = { { -w / 2, -h / 2 }, { w / 2, -h / 2 }, { w / 2, h / 2 }, { -w / 2, h / 2 }, { -w / 2, -h / 2 } };
            List<V> p = new List<V>();
            for (int i = 0; i < 5; i++) p.Add(new V(q[i, 0] * c - q[i, 1] * s, q[i, 0] * s + q[i, 1] * c));
            return p;
        }

        /// <summary>
        /// n+1 points on a circle, the last repeating the first, so the polygon is closed.
        /// </summary>
        private static List<V> Ngon(int n, float r, float start)
        {
            List<V> p = new List<V>();
            for (int i = 0; i <= n; i++)
            {
                double a = start + i * 2 * Math.PI / n;
                p.Add(new V((float)Math.Cos(a) * r, (float)Math.Sin(a) * r));
            }
            return p;
        }

        /// <summary>
        /// 24 interpolated points per edge plus the final point, all with stroke id 0, so the whole
        /// polyline is one stroke.
        /// </summary>
        private static List<MagiaGlyphRecognizer.Pt> Dense(List<V> poly)
        {
            List<MagiaGlyphRecognizer.Pt> pts = new List<MagiaGlyphRecognizer.Pt>();
            for (int i = 0; i + 1 < poly.Count; i++)
                for (int k = 0; k < 24; k++)
                {
                    float t = k / 24f;
                    pts.Add(new MagiaGlyphRecognizer.Pt(poly[i].X + (poly[i + 1].X - poly[i].X) * t, poly[i].Y + (poly[i + 1].Y - poly[i].Y) * t, 0));
                }
            pts.Add(new MagiaGlyphRecognizer.Pt(poly[poly.Count - 1].X, poly[poly.Count - 1].Y, 0));
            return pts;
        }

        /// <summary>
        /// Ellipse with x scaled by asp, as n+1 points on stroke id 1, closed by repeating the
        /// first point.
        /// </summary>
        private static List<MagiaGlyphRecognizer.Pt> Poly(int n, float r, float start, float asp, bool closed)
        {
            List<MagiaGlyphRecognizer.Pt> pts = new List<MagiaGlyphRecognizer.Pt>();
            for (int i = 0; i <= n; i++)
            {
                double a = start + i * 2 * Math.PI / n;
                pts.Add(new MagiaGlyphRecognizer.Pt((float)Math.Cos(a) * r * asp, (float)Math.Sin(a) * r, 1));
            }
            return pts;
        }

        /// <summary>
        /// Closed circle of n segments as a flat x,y array.
        /// </summary>
        private static float[] Ring(int n, float r)
        {
            float[] o = new float[(n + 1) * 2];
            for (int i = 0; i <= n; i++)
            {
                double a = i * 2 * Math.PI / n;
                o[2 * i] = (float)(Math.Cos(a) * r);
                o[2 * i + 1] = (float)(Math.Sin(a) * r);
            }
            return o;
        }

        /// <summary>
        /// Closed regular n-gon starting at angle start, as a flat x,y array.
        /// </summary>
        private static float[] PolyRing(int n, float r, float start)
        {
            float[] o = new float[(n + 1) * 2];
            for (int i = 0; i <= n; i++)
            {
                double a = start + i * 2 * Math.PI / n;
                o[2 * i] = (float)(Math.Cos(a) * r);
                o[2 * i + 1] = (float)(Math.Sin(a) * r);
            }
            return o;
        }
    }
}
