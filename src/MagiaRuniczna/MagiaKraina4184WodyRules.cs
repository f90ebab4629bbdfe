/*
 * Places lakes in a region and traces a stream from each one towards a gorge, keeping only lakes
 * whose stream reaches the 30 m floor with a tall enough waterfall. Build scans two mirrored bands
 * of jittered grid points and filters them with terrain queries from MagiaKraina4178BiomRules. It
 * orders the survivors by a hash key and accepts them greedily under a spacing rule, calling
 * MakeLake and then Trace for each one. Trace follows Dir step by step; Clear and AddFall build
 * waterfall geometry, and Recount rebuilds the fall statistics from the final nodes. Each Build
 * overwrites the LastCandidates and LastTraced counters.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Woda Krainy — jeziora i potoki. Potok zaczyna się przy jeziorze, płynie w stronę wąwozu,
    /// spada wodospadami i kończy się w przełomie na wysokości 30 m.
    /// </summary>
    internal static class MagiaKraina4184WodyRules
    {
        /// <summary>
        /// Build stops accepting lakes once the plan holds this many, even if candidates remain.
        /// </summary>
        internal const int MaxLakes = 6;
        internal const double Grid = 80;      //co 80 m na liniach 7 000...9 700 m
        internal const double Spacing = 650;  //najmniejszy odstęp między jeziorami
        internal const double LakeR = 12;     //promień jeziora
        /// <summary>
        /// Outside a fall, Trace aborts when the ground rises more than this above the current
        /// water height.
        /// </summary>
        internal const double RiverHalf = 2.5;
        internal const double Step = 2;
        /// <summary>
        /// Trace gives up after this distance, which is 225 steps of Step.
        /// </summary>
        internal const double MaxLen = 450;
        /// <summary>
        /// MinFall is the smallest MaxDrop that Trace accepts for a finished stream.
        /// </summary>
        internal const double MinTop = 20, MinFall = 8;
        internal const double SpacingSmall = 400;
        internal const double BorderMinOld = 260, BorderMinSmall = 160;

        /// <summary>
        /// Gives 650 m normally, 400 m when Small206 is set, and 332 m when Smaller210 is also set.
        /// </summary>
        internal static double SpacingNow()
        { return MagiaKraina4178BiomRules.Small206 ? SpacingSmall * (MagiaKraina4178BiomRules.Smaller210 ? 0.83 : 1) : Spacing; }
        internal static double BorderMin()
        { return MagiaKraina4178BiomRules.Small206 ? BorderMinSmall : BorderMinOld; }

        /// <summary>
        /// Diagnostic counters reset by each Build: candidates that passed every filter, and lakes
        /// actually traced.
        /// </summary>
        internal static int LastCandidates, LastTraced;

        /// <summary>
        /// Level is the water surface height; Px/Pz hold the shore vertices.
        /// </summary>
        internal sealed class Lake { internal double X, Z, Level; internal double[] Px, Pz; } //wielokąt brzegu, 10 wierzchołków

        private static double H(int seed, double x, double z) { return MagiaKraina4178BiomRules.Height(seed, x, z); }

        /// <summary>Rozkłada jeziora po Krainie; zostają tylko te, z których da się wyprowadzić potok z wodospadem.</summary>
        internal static Plan Build(int seed)
        {
            var cand = new List<double[]>(); //klucz losowy, x, z, wysokość — dla każdego z dwóch pasów
            // sign −1 and +1 give two bands, with centres at x from −9700 to −7000 and from 7000
            // to 9700.
            for (int sign = -1; sign <= 1; sign += 2)
                for (double tgt = 7000; tgt <= 9700; tgt += Grid)
                    for (double z = -9700; z <= 9700; z += Grid)
                    {
                        // i carries the sign, so the two bands hash different cells; for example
                        // tgt 7040 gives i = 88 or −88.
                        long i = (long)Math.Round(tgt / Grid) * sign, j = (long)Math.Round(z / Grid);
                        // The offset is (hash − .5)·64 m, so a hash in 0..1 moves the point at
                        // most 32 m from its grid spot.
                        double x = sign * tgt + (MagiaKraina4178BiomRules.Hash(seed, i, j, 501) - .5) * Grid * .8;
                        double zz = z + (MagiaKraina4178BiomRules.Hash(seed, i, j, 502) - .5) * Grid * .8;
                        if (MagiaKraina4178BiomRules.Weight(seed, x, zz) < .99) continue;
                        if (MagiaKraina4178BiomRules.Border(seed, x, zz) < BorderMin()) continue;
                        double gd = MagiaKraina4178BiomRules.GorgeDist(seed, x, zz);
                        if (gd < 30 || gd > 320) continue; //30 do 320 m od wąwozu
                        double h = MagiaKraina4178BiomRules.Sample(seed, x, zz, out double rough);
                        if (h < 50 || rough > .3) continue;
                        bool slope = true;
                        // Flatness test: 10 points on a 15 m circle, 36° apart, must all lie
                        // within 1.3 m of the centre height.
                        for (int t = 0; t < 10 && slope; t++)
                        { double a = t * Math.PI / 5; if (Math.Abs(H(seed, x + Math.Cos(a) * 15, zz + Math.Sin(a) * 15) - h) > 1.3) slope = false; }
                        if (!slope) continue;
                        if (MagiaKraina4178BiomRules.CenoteAt(seed, x, zz, 40, out _, out _, out _, out _, out _, out _)) continue;
                        if (MagiaKraina4178BiomRules.SpireAt(seed, x, zz, 40, out _, out _, out _, out _, out _, out _, out _, out _)) continue;
                        // A separate hash channel (503) supplies the sort key, so the acceptance
                        // order looks random but repeats for a given seed.
                        cand.Add(new[] { MagiaKraina4178BiomRules.Hash(seed, i, j, 503), x, zz, h });
                    }
            cand.Sort((p, q) => p[0].CompareTo(q[0]));
            LastCandidates = cand.Count; LastTraced = 0;
            var plan = new Plan();
            foreach (var c in cand)
            {
                if (plan.Lakes.Count >= MaxLakes) break;
                // Squared distances are compared, so no square root is needed.
                bool ok = true; double sp = SpacingNow();
                foreach (var o in plan.Lakes) if ((o.X - c[1]) * (o.X - c[1]) + (o.Z - c[2]) * (o.Z - c[2]) < sp * sp) { ok = false; break; }
                if (!ok) continue;
                // A lake whose stream fails is not added and does not block spacing, so a nearby
                // later candidate can still be tried. LastTraced counts every attempt.
                var lake = MakeLake(seed, c[1], c[2]);
                var river = Trace(seed, lake);
                LastTraced++;
                if (river != null) { plan.Lakes.Add(lake); plan.Rivers.Add(river); }
            }
            return plan;
        }

        private static Lake MakeLake(int seed, double x, double z)
        {
            var l = new Lake { X = x, Z = z, Px = new double[10], Pz = new double[10] };
            // The hash cell comes from the floored centre; h starts at the centre height and can
            // only go down.
            double h = H(seed, x, z); long i = (long)Math.Floor(x), j = (long)Math.Floor(z);
            for (int t = 0; t < 10; t++)
            {
                // Vertices sit 36° apart with radius 12·(.85 + .3·hash), which is 10.2–13.8 m for
                // a hash in 0..1.
                double a = t * Math.PI / 5, r = LakeR * (.85 + .3 * MagiaKraina4178BiomRules.Hash(seed, i, j, 510 + t));
                l.Px[t] = x + Math.Cos(a) * r; l.Pz[t] = z + Math.Sin(a) * r;
                h = Math.Min(h, H(seed, l.Px[t], l.Pz[t]));
            }
            l.Level = h - .4; //lustro poniżej najniższego punktu brzegu
            return l;
        }

        internal sealed class River
        {
            /// <summary>
            /// Parallel node lists; Y is the water height, which SelfTest expects never to rise
            /// along the stream.
            /// </summary>
            internal List<double> X = new List<double>(), Y = new List<double>(), Z = new List<double>();
            /// <summary>
            /// Recount clears and rebuilds these values at the end of a successful Trace.
            /// </summary>
            internal int Falls; internal double MaxDrop, Length;
            //początek i wysokość każdego wodospadu
            internal List<double> FallX = new List<double>(), FallZ = new List<double>(), FallH = new List<double>();
        }
        internal sealed class Plan { internal List<Lake> Lakes = new List<Lake>(); internal List<River> Rivers = new List<River>(); }

        /// <summary>Wyznacza potok z jeziora do przełomu. Null, gdy nie dotrze albo nie ma dość wysokiego wodospadu.</summary>
        internal static River Trace(int seed, Lake l)
        {
            // top is the height of the gorge floor where every accepted stream ends; fall is the
            // required MaxDrop.
            double top = 30, fall = MinFall;
            var r = new River();
            if (!Dir(seed, l.X, l.Z, out double dx, out double dz)) return null;
            double x = l.X + dx * 9, z = l.Z + dz * 9, y = l.Level;  //start 9 m od środka jeziora
            r.X.Add(x); r.Y.Add(y); r.Z.Add(z);
            // h is the ground height at the previous step, and run is the distance since the last
            // node. lx/lz/ly mark the lip of the open fall, and need is true while a fall is open.
            double h = H(seed, x, z), run = 0, lx = 0, lz = 0, ly = 0; bool need = false;
            // Ground samples along the open fall, handed to Clear when the fall closes.
            var fx = new List<double>(); var fz = new List<double>(); var fg = new List<double>();
            for (double dist = 0; dist < MaxLen; dist += Step)
            {
                if (!Dir(seed, x, z, out double nx, out double nz)) return null;
                // Blends 60% of the old heading with 40% of the new one, then renormalises, so the
                // stream cannot turn sharply in one 2 m step.
                dx = dx * .6 + nx * .4; dz = dz * .6 + nz * .4;
                double f = Math.Sqrt(dx * dx + dz * dz); dx /= f; dz /= f;
                double px = x, pz = z;
                x += dx * Step; z += dz * Step; r.Length += Step; run += Step;
                double gh = H(seed, x, z); double drop = h - gh;
                // Ground at or below 30.3 m ends the trace.
                if (gh <= top + .3) //dotarł do przełomu
                {
                    // A fall still open here is closed directly down to top.
                    if (need) { fx.Add(x); fz.Add(z); fg.Add(gh); Clear(r, fx, fz, fg, ly, top, ref lx, ref lz); AddFall(r, lx, lz, ly, x, z, top); }
                    // A node closer than 1 m to the end point is dropped, so consecutive nodes
                    // stay well apart.
                    if (DistLast(r, x, z) < 1) { r.X.RemoveAt(r.X.Count - 1); r.Y.RemoveAt(r.Y.Count - 1); r.Z.RemoveAt(r.Z.Count - 1); }
                    // Y never increases, so the nodes below top form a tail; raising them to top
                    // makes the stream end exactly at 30 m.
                    for (int i = r.Y.Count - 1; i >= 0 && r.Y[i] < top; i--) r.Y[i] = top;
                    r.X.Add(x); r.Y.Add(top); r.Z.Add(z);
                    Recount(r);
                    // Accepted only with at least one fall, a largest fall of 8 m or more, and
                    // three or more nodes.
                    return r.Falls > 0 && r.MaxDrop >= fall && r.X.Count >= 3 ? r : null;
                }
                // A fall opens when the ground drops more than 1.5 m within one 2 m step.
                if (!need && drop > 1.5) //początek wodospadu
                {
                    // The lip sits at the water height or 0.4 m below the previous ground,
                    // whichever is lower; for example y = 52 and h = 51 give 50.6.
                    need = true; lx = px; lz = pz; ly = Math.Min(y, h - .4);
                    // Instead of adding a node within 1 m of the last one, the last node is
                    // lowered to the lip.
                    if (DistLast(r, px, pz) >= 1) { r.X.Add(px); r.Y.Add(ly); r.Z.Add(pz); }
                    else r.Y[r.Y.Count - 1] = ly;
                    y = ly; run = 0; fx.Clear(); fz.Clear(); fg.Clear();
                    fx.Add(px); fz.Add(pz); fg.Add(h);
                    fx.Add(x); fz.Add(z); fg.Add(gh);
                }
                else if (need && drop >= .6) { fx.Add(x); fz.Add(z); fg.Add(gh); }
                else if (need && drop < .6) //koniec spadku — domknięcie wodospadu
                {
                    // The fall closes once the step drop is under 0.6 m; its bottom sits 0.4 m
                    // below the ground there, or at the water height if that is lower.
                    need = false; double fy = Math.Min(y, gh - .4);
                    fx.Add(x); fz.Add(z); fg.Add(gh);
                    // Order matters: Clear appends the intermediate nodes before the bottom node
                    // is added, which keeps the node lists in path order.
                    Clear(r, fx, fz, fg, ly, fy, ref lx, ref lz);
                    AddFall(r, lx, lz, ly, x, z, fy);
                    r.X.Add(x); r.Y.Add(fy); r.Z.Add(z); y = fy; run = 0;
                }
                else if (!need)
                {
                    // Terrain too high above the water means the stream would cut into the slope,
                    // so the lake is rejected.
                    if (gh > y + RiverHalf) return null; //teren za wysoko nad wodą
                    // Every 16 m a node is added, and the water drops to 0.4 m below ground but is
                    // never raised.
                    if (run >= 16) { y = Math.Min(y, gh - .4); r.X.Add(x); r.Y.Add(y); r.Z.Add(z); run = 0; }
                }
                h = gh;
            }
            // The stream did not reach the floor within MaxLen.
            return null;
        }

        //dodaje węzły pośrednie tam, gdzie teren wystaje ponad prostą między krawędzią a dołem spadku
        private static void Clear(River r, List<double> fx, List<double> fz, List<double> fg, double ly, double fy, ref double lx, ref double lz)
        {
            // n is the segment count; fewer than 2 segments leave no interior sample to test.
            int n = fx.Count - 1; if (n < 2) return;
            // pl[i] is the distance along the path from the lip to sample i.
            var pl = new double[n + 1]; for (int i = 1; i <= n; i++) pl[i] = pl[i - 1] + Math.Sqrt((fx[i] - fx[i - 1]) * (fx[i] - fx[i - 1]) + (fz[i] - fz[i - 1]) * (fz[i] - fz[i - 1]));
            // idx holds the chosen sample indices and pv their water heights; at first these are
            // only the lip (ly) and the bottom (fy).
            var idx = new List<int> { 0, n }; var pv = new List<double> { ly, fy };
            // Each pass inserts at most one node, so at most 4n passes run.
            for (int it = 0; it < 4 * n; it++)
            {
                // Finds the sample standing highest above the current polyline; it must exceed it
                // by more than 0.3 m.
                int bi = -1, bs = -1; double bh = .3;
                for (int s = 0; s + 1 < idx.Count; s++)
                for (int b = idx[s], e = idx[s + 1], mid = b + 1; mid < e; mid++)
                {
                    // yy is the polyline height at sample mid, interpolated by path distance
                    // between its two bounding nodes.
                    double w = pl[mid] - pl[b], yy = pv[s] + (pv[s + 1] - pv[s]) * w / (pl[e] - pl[b]);
                    if (fg[mid] - yy > bh) { bh = fg[mid] - yy; bi = mid; bs = s + 1; }
                }
                if (bi < 0) break;
                // pv[bs] is still the right neighbour here. The height fg − .4 is capped by the
                // left neighbour and floored by the right one, keeping Y non-increasing; for
                // example 50, 40 and fg 47 give 46.6.
                idx.Insert(bs, bi); pv.Insert(bs, Math.Max(pv[bs], Math.Min(pv[bs - 1], fg[bi] - .4)));
            }
            // Only interior nodes are appended; the caller already holds the lip and adds the
            // bottom itself.
            for (int i = 1; i + 1 < idx.Count; i++) { r.X.Add(fx[idx[i]]); r.Y.Add(pv[i]); r.Z.Add(fz[idx[i]]); }
        }

        /// <summary>
        /// Consecutive steep segments merge into one fall whose height is their summed drop; drops
        /// of 3 m and 5 m in a row give one 8 m fall.
        /// </summary>
        private static void Recount(River r)
        {
            r.Falls = 0; r.MaxDrop = 0; r.FallX.Clear(); r.FallZ.Clear(); r.FallH.Clear();
            bool prev = false;
            for (int i = 1; i < r.X.Count; i++)
            {
                double len = Math.Sqrt((r.X[i] - r.X[i - 1]) * (r.X[i] - r.X[i - 1]) + (r.Z[i] - r.Z[i - 1]) * (r.Z[i] - r.Z[i - 1]));
                double drop = r.Y[i - 1] - r.Y[i];
                // 0.8391 is tan 40°.
                bool fall = drop >= .75 && drop >= .8391 * len; //co najmniej 0.75 m i stromiej niż 40°
                if (fall && !prev) { r.Falls++; r.FallX.Add(r.X[i - 1]); r.FallZ.Add(r.Z[i - 1]); r.FallH.Add(0); }
                if (fall) { var k = r.FallH.Count - 1; r.FallH[k] += drop; r.MaxDrop = Math.Max(r.MaxDrop, r.FallH[k]); }
                prev = fall;
            }
        }

        private static double DistLast(River r, double x, double z) { int i = r.X.Count - 1; return Math.Sqrt((r.X[i] - x) * (r.X[i] - x) + (r.Z[i] - z) * (r.Z[i] - z)); }

        /// <summary>
        /// Applies the Recount criterion to the straight line from the lip to the bottom and
        /// records it as one fall.
        /// </summary>
        private static void AddFall(River r, double lx, double lz, double ly, double fx, double fz, double fy)
        {
            double l = Math.Sqrt((fx - lx) * (fx - lx) + (fz - lz) * (fz - lz)), val = ly - fy;
            if (val >= .75 && val >= .8391 * l) { r.Falls++; r.MaxDrop = Math.Max(r.MaxDrop, val); r.FallX.Add(lx); r.FallZ.Add(lz); r.FallH.Add(val); }
        }

        /// <summary>Kierunek w stronę wąwozu (spadek odległości od niego). False, gdy teren nie wskazuje kierunku.</summary>
        private static bool Dir(int seed, double x, double z, out double dx, out double dz)
        {
            // A central difference with 4 m offsets; negating it points towards a smaller gorge
            // distance.
            double e = 4;
            dx = -(MagiaKraina4178BiomRules.GorgeDist(seed, x + e, z) - MagiaKraina4178BiomRules.GorgeDist(seed, x - e, z));
            dz = -(MagiaKraina4178BiomRules.GorgeDist(seed, x, z + e) - MagiaKraina4178BiomRules.GorgeDist(seed, x, z - e));
            double len = Math.Sqrt(dx * dx + dz * dz);
            // A flat difference, for example at a point equally far from the gorge in all four
            // probes, gives no direction.
            if (len < 1e-6) return false; dx /= len; dz /= len; return true;
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            try
            {
                // Determinism is checked by comparing the lake count and the first lake's X from
                // two builds with the same seed.
                var a = Build(20261127); var b = Build(20261127);
                if (a.Lakes.Count != b.Lakes.Count || (a.Lakes.Count > 0 && a.Lakes[0].X != b.Lakes[0].X)) { why = "niedeterministycznie"; return false; }
                if (a.Lakes.Count < 2) { why = "za mało jezior (" + a.Lakes.Count + ")"; return false; }
                for (int k = 0; k < a.Rivers.Count; k++)
                {
                    var trail = a.Rivers[k];
                    if (trail.Falls == 0 || trail.MaxDrop < 8) { why = "potok bez wodospadu"; return false; }
                    for (int i = 1; i < trail.Y.Count; i++)
                    {
                        // Allows 1e-9 for floating-point rounding.
                        if (trail.Y[i] > trail.Y[i - 1] + 1e-9) { why = "woda pod górę"; return false; }
                        double h = Math.Sqrt((trail.X[i]-trail.X[i-1])*(trail.X[i]-trail.X[i-1])+(trail.Z[i]-trail.Z[i-1])*(trail.Z[i]-trail.Z[i-1]));
                        if (h < .5) { why = "węzły za blisko"; return false; }
                        // Samples every metre, starting 0.5 m in; ground more than 3 m above the
                        // interpolated water fails.
                        for (double t = .5; t < h; t++) //odcinek nie może przecinać zbocza
                        { double p = t / h, sx = trail.X[i-1] + (trail.X[i]-trail.X[i-1]) * p, sz = trail.Z[i-1] + (trail.Z[i]-trail.Z[i-1]) * p;
                          if (H(20261127, sx, sz) > trail.Y[i - 1] + (trail.Y[i] - trail.Y[i - 1]) * p + 3) { why = "potok tnie zbocze"; return false; }
                        }
                    }
                    if (Math.Abs(trail.Y[trail.Y.Count - 1] - 30) > 1e-9) { why = "potok nie kończy się w przełomie"; return false; }
                    // Lakes[k] matches Rivers[k], since Build adds them in pairs.
                    if (!MagiaKraina4178BiomRules.IsKraina(20261127, a.Lakes[k].X, a.Lakes[k].Z)) { why = "jezioro poza krainą"; return false; }
                }
                return true;
            }
            catch (Exception e) { why = "wyjątek " + e.Message; return false; }
        }
    }
}
