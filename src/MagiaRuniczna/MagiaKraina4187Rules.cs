/*
 * Places at most one rock arch in each 320 m grid cell of a terrain given by a height function,
 * and removes trees whose trunk or crown would cut into a slope. Search scans a jittered grid of
 * candidate points in a cell and looks for two opposing walls in six directions at several
 * clearance heights. Pick chooses a model for the measured span, Fit checks it against the
 * terrain, and the best-scoring candidate is kept. Cell caches Search results under a lock for the
 * current terrain key, and Arch collects cached arches whose centres fall in a 64 m zone.
 * CheckTrees runs TreeClear on each plain tree, removes failures and updates shared counters with
 * Interlocked, while SelfTest exercises both parts on synthetic height functions.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MagiaRuniczna
{
    /// <summary>
    /// Łuki skalne nad wąwozami (trzy modele w skali 0,75–1,35) oraz
    /// sprawdzanie, czy drzewa nie wchodzą pniem lub koroną w zbocze.
    /// </summary>
    internal static class MagiaKraina4187Rules
    {
        /// <summary>
        /// Every arch Spot is stamped with these values. Because Wall is nonzero, IsNormalTree
        /// never treats an arch as a tree.
        /// </summary>
        internal const int ArchCluster = -34;
        internal const int ArchWall = 5;
        internal const double ArchCell = 320;
        /// <summary>
        /// Search gives up on a cell when its stream-0 random value exceeds this, so roughly three
        /// cells in four are searched.
        /// </summary>
        internal const double ArchChance = 0.75;
        /// <summary>
        /// The arch underside at its centre must be at least this far above the ground directly
        /// below it.
        /// </summary>
        internal const double ArchMinClear = 9;
        /// <summary>
        /// Span bounds follow the models: 19.5 = 26 × 0.75. Between the bounds, adjacent scale
        /// ranges overlap (26 × 1.35 = 35.1 ≥ 46 × 0.75 = 34.5), so Pick finds a model for every
        /// span, as SelfTest checks.
        /// </summary>
        internal const double ArchMinSpan = 19.5;
        internal const double ArchMaxSpan = 93;

        internal sealed class ArchModel
        {
            /// <summary>
            /// Fit reads Span as the chord length, E as the extra length of each end past the
            /// chord, Tm and Te as thickness at the middle and at the ends, and We as the width.
            /// All are in model units and are multiplied by the scale.
            /// </summary>
            internal string Id; internal double Span, E, Tm, Te, We;
        }
        // Krzywa grubości: Thick(0)=Tm, Thick(span/2)=Te.
        internal static readonly ArchModel[] Arches = {
            new ArchModel { Id = "106", Span = 26, E = 5.0,  Tm = 3.42, Te = 8.72,  We = 10.72 },
            new ArchModel { Id = "107", Span = 46, E = 5.52, Tm = 4.82, Te = 13.12, We = 15.12 },
            new ArchModel { Id = "108", Span = 72, E = 8.64, Tm = 6.64, Te = 18.84, We = 20.84 },
        };
        /// <summary>
        /// Bounds for the ratio of measured span to model span that Pick accepts.
        /// </summary>
        internal const double ScaleMin = 0.75, ScaleMax = 1.35;

        private static readonly object s_lock = new object();
        /// <summary>
        /// Cached Search results, null ones included, keyed by packed cell index. They are valid
        /// only for the terrain key held in s_seed.
        /// </summary>
        private static readonly Dictionary<long, MagiaKraina4179PlaceRules.Spot> s_cells = new Dictionary<long, MagiaKraina4179PlaceRules.Spot>();
        private static long s_seed = long.MinValue;
        /// <summary>
        /// Counts of searched cells and cells that produced an arch, incremented atomically from
        /// any thread.
        /// </summary>
        internal static long Searched, Found;
        /// <summary>
        /// Clearance heights above the candidate ground, tried in increasing order. Search stops at
        /// the first height where a wall is missing. Terrain that reaches a higher level also
        /// reaches a lower one, so a missing wall at one height means it is missing at every
        /// greater height too.
        /// </summary>
        private static readonly double[] ClearRel = { 12, 18, 26, 36, 48 };

        internal static ArchModel ArchOf(string id)
        {
            // Linear lookup over the three models. Returns null for an unknown id.
            foreach (var a in Arches) if (a.Id == id) return a;
            return null;
        }

        /// <summary>Najlepszy model i jego skala dla danej rozpiętości.</summary>
        internal static ArchModel Pick(double span, out double scale)
        {
            // The error is |ln(scale)|, so shrinking and enlarging by the same ratio count
            // equally. For span 40 only model 107 qualifies, with scale 40/46 ≈ 0.870; the scales
            // for 106 (1.54) and 108 (0.56) fall outside the bounds. If no model fits, scale stays
            // 1 and null is returned.
            ArchModel best = null; scale = 1; double bestErr = 1e9;
            foreach (var a in Arches)
            {
                var s = span / a.Span;
                if (s < ScaleMin || s > ScaleMax) continue;
                var e = Math.Abs(Math.Log(s));
                if (e < bestErr) { bestErr = e; best = a; scale = s; }
            }
            return best;
        }

        /// <summary>Grubość łuku przy danym x (0 w cięciwie).</summary>
        internal static double Thick(ArchModel m, double x)
        {
            // f is clamped to 1 beyond the half-span. The 3.2 power keeps the middle thin and
            // thickens it sharply near the ends. For model 107 at x = 11.5, f = 0.5, so the
            // thickness is 4.82 + 8.3 × 0.109 ≈ 5.72.
            var f = Math.Min(1.0, Math.Abs(x) / (m.Span / 2.0));
            return m.Tm + (m.Te - m.Tm) * Math.Pow(f, 3.2);
        }

        /// <summary>
        /// Czy bryła modelu stoi na tym miejscu: prześwit pod spodem, teren
        /// poniżej przęsła, zbocze przy licu i końce wpuszczone w zbocze.
        /// </summary>
        internal static bool Fit(Func<double, double, double> g, double cx, double cz,
            double yaw, ArchModel m, double s, double yUnder, out double yTop, out string why,
            double tol = 0.0)
        {
            // yUnder is the height of the underside at the centre, so the top lies one middle
            // thickness above it. tol, which defaults to 0, loosens every threshold below by the
            // same amount.
            why = ""; yTop = yUnder + m.Tm * s;
            var r = yaw * Math.PI / 180.0;
            var cj = Math.Cos(r); var sj = Math.Sin(r);
            // (cj, sj) runs along the span and (nx, nz) runs across it.
            var nx = -sj; var nz = cj; // poprzek bryły
            // W is half the scaled width plus a 12% margin.
            double half = m.Span * s / 2, e = m.E * s, Hi = m.Te * s, W = m.We * s * 0.5 * 1.12;
            var p = g(cx, cz);
            if (yUnder - p < ArchMinClear - tol) { why = "prześwit"; return false; }
            for (int i = -10; i <= 10; i++)
            {
                // 21 samples along 85% of the span, each at three cross positions. Terrain above
                // the underside there, with a 0.6 m margin, would intrude beneath the arch. x / s
                // converts back to model units for Thick.
                var x = half * 0.85 * i / 10;
                var ceil = yTop - Thick(m, x / s) * s - 0.6 + tol;
                for (int j = -1; j <= 1; j++)
                {
                    var w = j * W * 0.6;
                    if (g(cx + cj * x + nx * w, cz + sj * x + nz * w) > ceil)
                    { why = "teren w przęśle"; return false; }
                }
            }
            // At both chord ends, the terrain at both side edges must reach within 0.8 m of the
            // end-thickness bottom. Otherwise a gap would open between the arch face and the
            // slope.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int k = -1; k <= 1; k += 2)
                {
                    var t = side * half;
                    var w = k * W;
                    if (g(cx + cj * t + nx * w, cz + sj * t + nz * w) < yTop - Hi + 0.8 - tol)
                    { why = "szczelina przy licu"; return false; }
                }
                for (int j = -1; j <= 1; j++)
                {
                    var w = j * W;
                    // The outer tip, E beyond the chord, must be buried at least 0.6 m above the
                    // top. A point halfway into the end must reach at least 0.4 of the end
                    // thickness below the top.
                    var end = side * (half + e);
                    // koniec dosunięty do ziemi: obie ścianki trafiają w zbocze
                    var sy = side * (half + 0.5 * e);
                    if (g(cx + cj * end + nx * w, cz + sj * end + nz * w) < yTop + 0.6 - tol)
                    { why = "koniec nie wpuszczony"; return false; }
                    if (g(cx + cj * sy + nx * w, cz + sj * sy + nz * w) < yTop - 0.4 * Hi - tol)
                    { why = "koniec płytko"; return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Bit-scrambling finalizer: xor-shifts and multiplications spread every input bit across
        /// the result, so adjacent cells and streams get unrelated values.
        /// </summary>
        private static ulong Mix(ulong h)
        {
            h ^= h >> 33; h *= 0xff51afd7ed558ccdUL;
            h ^= h >> 33; h *= 0xc4ceb9fe1a85ec53UL;
            h ^= h >> 33;
            return h;
        }

        /// <summary>
        /// Combines seed, cell indices and stream number k into one word, mixes it and keeps the
        /// top 53 bits, divided by 2^53. The result is a deterministic value in [0, 1). SelfTest
        /// relies on this determinism when it runs Search twice.
        /// </summary>
        private static double U(int seed, long ix, long iz, int k)
        {
            return (Mix((ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)(ix * unchecked((long)0xbf58476d1ce4e5b9UL))
                ^ (ulong)(iz * unchecked((long)0x94d049bb133111ebUL)) ^ (ulong)k * 0x2545F4914F6CDD1DUL ^ 0xBBUL) >> 11)
                / (double)(1UL << 53);
        }

        /// <summary>Łuk komórki 320 m (lub null), zapamiętany dla bieżącego terenu.</summary>
        internal static MagiaKraina4179PlaceRules.Spot Cell(int seed, long ix, long iz)
        {
            // ix goes into the high 32 bits and the low 32 bits of iz into the low half.
            var key = (ix << 32) ^ (iz & 0xffffffffL);
            var TK = MagiaKraina4178BiomRules.TerrainKey(seed);
            lock (s_lock)
            {
                // When the terrain key changes, the whole cache is dropped.
                if (s_seed != TK) { s_cells.Clear(); s_seed = TK; }
                if (s_cells.TryGetValue(key, out var ex)) return ex;
            }
            // Search runs outside the lock so other cells are not blocked. Two threads may compute
            // the same cell, but determinism gives both the same result.
            var r = Search(seed, ix, iz);
            // The result is stored only if the terrain key did not change during the search, so a
            // result for old terrain never lands in the new cache.
            lock (s_lock) { if (s_seed == TK) s_cells[key] = r; }
            return r;
        }

        private static double Face(Func<double, double, double> g, double x, double z, double ux, double uz, double y, double tmax)
        {
            // Walks outward in 2 m steps up to tmax. At the first sample at or above y, three
            // halvings narrow the bracket from the previous step to 0.25 m, and the midpoint is
            // returned. A hit between 18 and 20 m is thus located within 0.125 m. Returns -1 if no
            // sample reaches y.
            double t = 0;
            for (double d = 2; d <= tmax; d += 2)
            {
                if (g(x + ux * d, z + uz * d) >= y)
                {
                    var lo = t; var hi = d;
                    for (int k = 0; k < 3; k++)
                    {
                        var m = (lo + hi) / 2;
                        if (g(x + ux * m, z + uz * m) >= y) hi = m; else lo = m;
                    }
                    return (lo + hi) / 2;
                }
                t = d;
            }
            return -1;
        }

        private static MagiaKraina4179PlaceRules.Spot Search(int seed, long ix, long iz)
        {
            Interlocked.Increment(ref Searched);
            // Each random stream index is used once per cell: 0 for the chance, 1–512 for jitter,
            // 600–855 for phase and 900–2945 for the score tie-breaker.
            if (U(seed, ix, iz, 0) > ArchChance) return null;
            var ox = ix * ArchCell; var oz = iz * ArchCell;
            // The cell is dropped only if IsKraina fails at its centre and at both of the two
            // opposite corners.
            if (!MagiaKraina4178BiomRules.IsKraina(seed, ox + ArchCell / 2, oz + ArchCell / 2)
                && !MagiaKraina4178BiomRules.IsKraina(seed, ox, oz)
                && !MagiaKraina4178BiomRules.IsKraina(seed, ox + ArchCell, oz + ArchCell)) return null;
            Func<double, double, double> g = (x, z) => MagiaKraina4178BiomRules.Height(seed, x, z);
            MagiaKraina4179PlaceRules.Spot best = null; double bestScore = -1;
            for (int a = 0; a < 16; a++)
                for (int b = 0; b < 16; b++)
                {
                    int idx = a * 16 + b;
                    // 256 candidates, one per 20 m subcell, each jittered by up to ±6 m on both
                    // axes.
                    var cx = ox + (b + 0.5) * ArchCell / 16 + (U(seed, ix, iz, 1 + 2 * idx) - 0.5) * 12;
                    var cz = oz + (a + 0.5) * ArchCell / 16 + (U(seed, ix, iz, 2 + 2 * idx) - 0.5) * 12;
                    if (MagiaKraina4178BiomRules.Weight(seed, cx, cz) < 0.99) continue;
                    var ground = g(cx, cz);
                    if (ground < 29) continue;
                    // sześć kierunków co 30°
                    var phase = U(seed, ix, iz, 600 + idx) * 30;
                    for (int az = 0; az < 6; az++)
                    {
                        var deg = phase + az * 30;
                        var ang = deg * Math.PI / 180.0;
                        var ux = Math.Cos(ang); var uz = Math.Sin(ang);
                        // Cheap prefilter before Face: on each side, the highest terrain at 12, 26
                        // or 44 m must rise 10 m (Relief200) or 14 m above the candidate ground.
                        // Each direction tests both ways, so six directions cover the full circle.
                        var a1 = Math.Max(g(cx + ux * 12, cz + uz * 12), Math.Max(g(cx + ux * 26, cz + uz * 26), g(cx + ux * 44, cz + uz * 44)));
                        var a2 = Math.Max(g(cx - ux * 12, cz - uz * 12), Math.Max(g(cx - ux * 26, cz - uz * 26), g(cx - ux * 44, cz - uz * 44)));
                        if (Math.Min(a1, a2) < ground + (MagiaKraina4178BiomRules.Relief200 ? 10 : 14)) continue;
                        var rels = MagiaKraina4178BiomRules.Relief200 ? MagiaKraina4201Rules.ArchClearRel : ClearRel;
                        foreach (var rel in rels)
                        {
                            var ceil = ground + rel;
                            var tA = Face(g, cx, cz, ux, uz, ceil, 52.0);
                            var tB = tA < 0 ? -1.0 : Face(g, cx, cz, -ux, -uz, ceil, 52.0);
                            if (tA < 0 || tB < 0) break;
                            // The walls are tA ahead and tB behind, and the centre moves to their
                            // midpoint. For tA = 30 and tB = 18, the span is 48 and the centre
                            // shifts 6 m forward.
                            var span = tA + tB;
                            if (span < ArchMinSpan || span > ArchMaxSpan) continue;
                            var model = Pick(span, out var scale);
                            if (model == null) continue;
                            double cx2 = cx + ux * (tA - tB) / 2, cz2 = cz + uz * (tA - tB) / 2;
                            // Weight is also required one whole span beyond each end of the arch.
                            if (MagiaKraina4178BiomRules.Weight(seed, cx2 + ux * span, cz2 + uz * span) < 0.99) continue;
                            if (MagiaKraina4178BiomRules.Weight(seed, cx2 - ux * span, cz2 - uz * span) < 0.99) continue;
                            if (!Fit(g, cx2, cz2, deg, model, scale, ceil, out _, out var why)) continue;
                            // Water is checked at each end tip, half-span plus E × scale from the
                            // centre.
                            var hg = model.E * scale;
                            double hx = ux * (span / 2 + hg), hz = uz * (span / 2 + hg);
                            if (MagiaKraina4179PlaceRules.NearRalWater(seed, cx2 + hx, cz2 + hz)
                             || MagiaKraina4179PlaceRules.NearRalWater(seed, cx2 - hx, cz2 - hz)) continue;
                            // Clearance counts up to 40 and span up to 70 at weight 0.6, plus a
                            // random 0–6 tie-breaker. For rel 26 and span 48, the score is 54.8 to
                            // 60.8.
                            var score = Math.Min(rel, 40) + 0.6 * Math.Min(span, 70) + U(seed, ix, iz, 900 + idx * 8 + az) * 6;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                // Len carries the underside height ceil. SelfTest passes it back
                                // to Fit as yUnder.
                                best = new MagiaKraina4179PlaceRules.Spot
                                {
                                    Id = model.Id, X = cx2, Z = cz2, Yaw = (float)deg,
                                    Scale = (float)scale, Wall = ArchWall, Len = (float)ceil, Cluster = ArchCluster
                                };
                            }
                        }
                    }
                }
            if (best != null) Interlocked.Increment(ref Found);
            return best;
        }

        /// <summary>Łuk z komórki 320 m, jeśli jego środek leży w strefie 64 m.</summary>
        internal static void Arch(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> outList)
        {
            // Zone (zx, zz) covers [zx·64 − 32, zx·64 + 32) on each axis. Because the range is
            // half-open, an arch falls into exactly one zone.
            var ax = zx * 64.0;
            var az = zz * 64.0;
            long ix0 = (long)Math.Floor(ax / ArchCell), iz0 = (long)Math.Floor(az / ArchCell);
            // Neighbouring cells are checked too, since an arch centre may lie outside its own
            // cell or the zone may straddle a cell boundary.
            for (long ix = ix0 - 1; ix <= ix0 + 1; ix++)
                for (long iz = iz0 - 1; iz <= iz0 + 1; iz++)
                {
                    var s = Cell(seed, ix, iz);
                    if (s == null) continue;
                    if (s.X < ax - 32 || s.X >= ax + 32 || s.Z < az - 32 || s.Z >= az + 32) continue;
                    // A fresh copy is added, so changes made by the caller cannot alter the cached
                    // Spot.
                    outList.Add(new MagiaKraina4179PlaceRules.Spot
                    {
                        Id = s.Id, X = s.X, Z = s.Z, Yaw = s.Yaw, Scale = s.Scale,
                        Wall = s.Wall, Len = s.Len, Cluster = s.Cluster
                    });
                }
        }

        internal static double SpanOf(MagiaKraina4179PlaceRules.Spot s)
        {
            // World span is the model span times the Spot's scale. Returns 0 when the id is not an
            // arch model.
            foreach (var a in Arches) if (a.Id == s.Id) return a.Span * s.Scale;
            return 0;
        }

        // ===== DRZEWA =====

        internal struct TreeDim
        {
            /// <summary>
            /// TreeClear uses Trunk and Crown as radii, Bottom as the crown-base height and Height
            /// − Bottom as the crown depth, all scaled.
            /// </summary>
            internal double Trunk, Crown, Bottom, Height;
            internal TreeDim(double t, double c, double b, double h) { Trunk = t; Crown = c; Bottom = b; Height = h; }
        }
        /// <summary>
        /// Only spots with Wall 0 and a listed id are checked, so arches and other objects pass
        /// through CheckTrees untouched.
        /// </summary>
        internal static bool IsNormalTree(MagiaKraina4179PlaceRules.Spot s) => s != null && s.Wall == 0 && Dims.ContainsKey(s.Id);
        internal static bool TryDim(string id, out TreeDim d) => Dims.TryGetValue(id, out d);

        private static readonly Dictionary<string, TreeDim> Dims = new Dictionary<string, TreeDim>
        {
            { "T:Oak1", new TreeDim(0.7, 6.0, 5.0, 14.0) },
            { "T:Beech1", new TreeDim(0.5, 4.2, 5.0, 16.0) },
            { "T:Birch1", new TreeDim(0.3, 3.0, 4.0, 12.0) },
            { "T:Birch2", new TreeDim(0.3, 3.0, 4.0, 12.0) },
            { "T:Birch1_aut", new TreeDim(0.3, 3.0, 4.0, 12.0) },
            { "T:Birch2_aut", new TreeDim(0.3, 3.0, 4.0, 12.0) },
            { "T:FirTree", new TreeDim(0.4, 2.8, 2.5, 14.0) },
            { "T:Pinetree_01", new TreeDim(0.45, 3.4, 6.0, 18.0) },
            { "T:SwampTree1", new TreeDim(0.6, 4.5, 6.0, 14.0) },
            { "T:YggaShoot1", new TreeDim(0.7, 5.5, 5.0, 14.0) },
            { "T:YggaShoot2", new TreeDim(0.7, 5.5, 5.0, 14.0) },
            { "T:YggaShoot3", new TreeDim(0.7, 5.5, 5.0, 14.0) },
            { "T:YggaShoot_small1", new TreeDim(0.3, 2.0, 1.5, 5.0) },
            { "T:FirTree_small", new TreeDim(0.2, 1.2, 0.8, 3.5) },
            { "T:FirTree_small_dead", new TreeDim(0.2, 1.0, 1.0, 3.5) },
            { "T:Beech_small1", new TreeDim(0.2, 1.4, 1.0, 4.0) },
            { "T:Beech_small2", new TreeDim(0.2, 1.4, 1.0, 4.0) },
            { "64", new TreeDim(0.35, 1.5, 3.0, 12.6) },
            { "65", new TreeDim(0.30, 2.2, 3.0, 8.4) },
            { "66", new TreeDim(0.35, 2.5, 4.0, 11.3) },
            { "67", new TreeDim(0.30, 2.8, 3.3, 9.5) },
            { "68", new TreeDim(0.30, 3.2, 2.2, 6.2) },
            { "69", new TreeDim(0.30, 2.2, 4.0, 11.4) },
            { "70", new TreeDim(0.35, 2.6, 3.8, 11.0) },
            { "71", new TreeDim(0.40, 3.7, 3.7, 10.5) },
            { "85", new TreeDim(0.40, 3.6, 3.6, 10.3) },
            { "86", new TreeDim(0.30, 2.6, 2.1, 6.0) },
            { "87", new TreeDim(0.40, 3.7, 3.4, 9.6) },
            { "88", new TreeDim(0.35, 3.2, 2.4, 6.9) },
            { "99", new TreeDim(0.35, 3.7, 2.8, 8.0) },
            { "100", new TreeDim(0.30, 3.1, 2.5, 7.2) },
            { "101", new TreeDim(0.30, 2.7, 2.1, 6.1) },
        };

        /// <summary>
        /// Unit vectors for 12 directions, 30° apart, computed once in the static constructor.
        /// </summary>
        private static readonly double[] CosA, SinA;
        static MagiaKraina4187Rules()
        {
            CosA = new double[12]; SinA = new double[12];
            for (int i = 0; i < 12; i++)
            {
                CosA[i] = Math.Cos(i * Math.PI / 6.0);
                SinA[i] = Math.Sin(i * Math.PI / 6.0);
            }
        }
        internal static long TreesChecked, TreesRejected;
        /// <summary>
        /// Rejection counts indexed by −Cluster. Clusters outside 0–63 are not counted.
        /// </summary>
        internal static readonly long[] RejectedByCluster = new long[64];

        internal static bool TreeClear(Func<double, double, double> g, double x, double z,
            TreeDim d, double scale, double sink, out string why)
        {
            // ground is the terrain under the trunk lowered by the scaled sink.
            why = ""; var ground = g(x, z) - sink * scale;
            var T = d.Trunk * scale; var C = d.Crown * scale; var b = d.Bottom * scale;
            var hb = (d.Height - d.Bottom) * scale;
            for (int a = 0; a < 12; a++)
            {
                // At the trunk radius, terrain may rise at most 1.2 m above the terrain at the
                // tree's centre.
                if (g(x + CosA[a] * T, z + SinA[a] * T) > ground + 1.2 + sink * scale)
                { why = "pień w ścianie"; return false; }
                var T2 = T + 0.8;
                // 0.8 m beyond the trunk, the limit is the greater of 1.4 m and half the
                // crown-base height above the sunk ground.
                if (g(x + CosA[a] * T2, z + SinA[a] * T2) > ground + System.Math.Max(1.4, 0.5 * b))
                { why = "pień w ścianie"; return false; }
                // At half and at 0.8 of the crown radius, terrain must stay below the crown base.
                // At the full radius it may reach 30% of the crown depth above it. For an oak at x
                // = −3 beside a 70 m cliff starting at x = 2, the full-radius sample at x = 3 hits
                // 70, above 39.7 + 5 + 2.7, so the tree is rejected.
                if (g(x + CosA[a] * C * 0.5, z + SinA[a] * C * 0.5) > ground + b) { why = "korona w ścianie"; return false; }
                if (g(x + CosA[a] * C * 0.8, z + SinA[a] * C * 0.8) > ground + b) { why = "korona w ścianie"; return false; }
                if (g(x + CosA[a] * C, z + SinA[a] * C) > ground + b + 0.3 * hb) { why = "korona w ścianie"; return false; }
            }
            return true;
        }

        /// <summary>Usuwa z listy drzewa, które wchodzą w zbocze; zwraca ich liczbę.</summary>
        internal static int CheckTrees(int seed, List<MagiaKraina4179PlaceRules.Spot> outList)
        {
            Func<double, double, double> g = (x, z) => MagiaKraina4178BiomRules.Height(seed, x, z);
            int rej = 0, checkedN = 0;
            // Iterating backwards lets RemoveAt run without shifting entries that are still
            // unvisited.
            for (int i = outList.Count - 1; i >= 0; i--)
            {
                var s = outList[i];
                if (!IsNormalTree(s)) continue;
                checkedN++;
                if (!TreeClear(g, s.X, s.Z, Dims[s.Id], s.Scale, s.Sink, out var why))
                {
                    outList.RemoveAt(i); rej++;
                    var cl0 = -s.Cluster;
                    if (cl0 >= 0 && cl0 < RejectedByCluster.Length) Interlocked.Increment(ref RejectedByCluster[cl0]);
                }
            }
            // The shared totals are updated once per call rather than once per tree.
            Interlocked.Add(ref TreesChecked, checkedN); Interlocked.Add(ref TreesRejected, rej);
            return rej;
        }

        /// <summary>Samotest.</summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            // ===== ŁUKI =====
            // wąwóz: ściany 60 m od |x| = 20 m, dno na zerze
            Func<double, double, double> slope = (x, z) => System.Math.Abs(x) >= 20 ? 60 : 0;
            // Span 40 must give model 107 at scale 40/46.
            var p1 = Pick(40, out var sc1);
            if (p1 == null || p1.Id != "107" || System.Math.Abs(sc1 - 40.0 / 46.0) > 1e-9)
            { why = "dobór modelu"; return false; }
            if (Pick(10, out _) != null || Pick(120, out _) != null
                || Pick(ArchMinSpan, out _) == null || Pick(ArchMaxSpan, out _) == null) { why = "zakres rozpiętości"; return false; }
            // Checks in 0.5 m steps that no span between the bounds is left without a model.
            for (var sp = ArchMinSpan; sp <= ArchMaxSpan; sp += 0.5)
            {
                if (Pick(sp, out _) == null) { why = "luka rozpiętości " + sp; return false; }
            }
            // łuk w wąwozie: obie ściany 20 m od osi
            if (!Fit(slope, 0, 0, 0, p1, sc1, 20, out var top, out why)) { why = "łuk w wąwozie: " + why; return false; }
            if (System.Math.Abs(top - (20 + p1.Tm * sc1)) > 1e-9) { why = "wierzch łuku"; return false; }
            // ten sam łuk WZDŁUŻ wąwozu: ściany lądują w dnie
            if (Fit(slope, 0, 0, 90, p1, sc1, 20, out _, out _)) { why = "łuk wzdłuż wąwozu"; return false; }
            // niskie ściany
            if (Fit((x, z) => System.Math.Abs(x) >= 20 ? 22 : 0, 0, 0, 0, p1, sc1, 20, out _, out _)) { why = "łuk nad niskimi ścianami"; return false; }
            // A 5 m underside sits below the 9 m minimum clearance, so Fit must reject it.
            if (Fit(slope, 0, 0, 0, p1, sc1, 5, out _, out _)) { why = "za mały prześwit"; return false; }
            // stabilność wyszukiwania i zgodność z dopasowaniem
            int found = 0;
            for (long ix = 24; ix < 30; ix++)
                for (long iz = -6; iz < 6; iz++)
                {
                    // Searching the same cell twice must give the same arch. The arch must also
                    // pass Fit again with its stored Len used as the underside height.
                    var a = Search(20261127, ix, iz);
                    var b = Search(20261127, ix, iz);
                    if ((a == null) != (b == null) || (a != null && (a.X != b.X || a.Z != b.Z || a.Id != b.Id)))
                    { why = "łuki niedeterministycznie"; return false; }
                    if (a != null)
                    {
                        found++;
                        var m = ArchOf(a.Id);
                        if (m == null
                            || !Fit(g: (x, z) => MagiaKraina4178BiomRules.Height(20261127, x, z),
                                cx: a.X, cz: a.Z, yaw: a.Yaw, m: m, s: a.Scale, yUnder: a.Len, out _, out why))
                        { why = "łuk nie pasuje: " + why; return false; }
                    }
                }
            if (found == 0) { why = "brak łuków w próbie"; return false; }

            // ===== DRZEWA =====
            // płaskie: stoi; skarpa pod koroną: dąb nie stoi
            Func<double, double, double> plain = (x, z) => 40;
            // Plateau at 40 with a 30 m cliff rising beyond x = 2.
            Func<double, double, double> cliff = (x, z) => x > 2 ? 70 : 40;
            var dab = Dims["T:Oak1"];
            if (!TreeClear(plain, 0, 0, dab, 1.0, 0.3, out why)) { why = "dąb na płaskim: " + why; return false; }
            if (TreeClear(cliff, 0, 0, dab, 1.0, 0.3, out _)) { why = "dąb w ścianie"; return false; }
            // 10 m od skarpy
            if (!TreeClear(cliff, -8, 0, dab, 1.0, 0.3, out why)) { why = "dąb 10 m od ściany: " + why; return false; }
            // 5 m od skarpy: korona w ścianie
            if (TreeClear(cliff, -3, 0, dab, 1.0, 0.3, out _)) { why = "korona dębu w ścianie"; return false; }
            // A nonzero Wall, a listed id and an unlisted id each check one condition of
            // IsNormalTree.
            if (IsNormalTree(new MagiaKraina4179PlaceRules.Spot { Id = "65", Wall = 2 })
                || !IsNormalTree(new MagiaKraina4179PlaceRules.Spot { Id = "65" })
                || IsNormalTree(new MagiaKraina4179PlaceRules.Spot { Id = "T:Rock_4" }))
            { why = "IsNormalTree"; return false; }
            return true;
        }
    }
}
