/*
 * Deterministically scatters giant-themed objects into one 64 m zone of Kraina: at most one tall
 * tree, a few Yggdrasil shoots on ridge edges and at most one small group of giant remains. Place
 * derives a separate Rng for each category from the seed, the zone coordinates and a salt. It
 * tests candidate points against Kraina height, weight and slope, and keeps them clear of bridges
 * already in the caller's list. It then removes other non-bridge spots around each new object and
 * appends the new ones. The static settings fields, read by Place on every call, switch categories
 * on or off and set their ranges. SelfTest checks the formulas and samples a block of zones for
 * determinism and density.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // Zasoby olbrzymów w Krainie: drzewo jotunów, pędy Yggdrasila i szczątki olbrzymów,
    // rozsiewane deterministycznie w strefach 64 m.
    internal static class MagiaKraina4198OlbrzymieRules
    {
        internal const string JotunTree = "MagiaRuniczna_TeczoweDrzewo";
        internal const string Ribs = "giant_ribs";
        internal static readonly string[] Shoots =
            { "YggaShoot1", "YggaShoot2", "YggaShoot3" };
        /// <summary>
        /// Picked uniformly with Rng.I. giant_ribs is also in this list, and Place limits it to one
        /// per group.
        /// </summary>
        internal static readonly string[] Remains =
            { "giant_skull", "giant_arm", "giant_sword1", "giant_sword2",
              "giant_helmet1", "giant_helmet2", "giant_ribs" };
        /// <summary>
        /// Negative cluster ids tag the spots made here. ClearAround never removes them, and
        /// SelfTest counts by them.
        /// </summary>
        internal const int TreeCluster = -60;
        internal const int ShootCluster = -61;
        internal const int RemainsCluster = -62;
        /// <summary>
        /// Initial capacity of the per-zone list. SelfTest also fails if any one zone yields more
        /// than this.
        /// </summary>
        internal const int MaxSpots = 8;

        // Klucze configu.
        internal const string KTreeOn = "KrainaDrzewaJotunowV1";
        internal const string KTreeMul = "KrainaDrzewaJotunowMnoznikV1";
        internal const string KTreeMin = "KrainaDrzewaJotunowSkalaMinV2";
        internal const string KTreeMax = "KrainaDrzewaJotunowSkalaMaxV2";
        internal const string KTreeH = "KrainaDrzewaJotunowMaxWysokoscV1";
        internal const string KShootOn = "KrainaPedyYggdrasilaV1";
        internal const string KShootMin = "KrainaPedyYggdrasilaIleMinV1";
        internal const string KShootMax = "KrainaPedyYggdrasilaIleMaxV1";
        internal const string KShootSMin = "KrainaPedyYggdrasilaSkalaMinV1";
        internal const string KShootSMax = "KrainaPedyYggdrasilaSkalaMaxV1";
        internal const string KRemOn = "KrainaSzczatkiJotunowV1";
        internal const string KRemChance = "KrainaSzczatkiJotunowSzansaV1";
        internal const string KRemMax = "KrainaSzczatkiJotunowIleMaxV1";

        // Wartości domyślne.
        internal const float DefTreeMul = 3.5f;
        internal const float DefTreeMin = 1.3f;
        internal const float DefTreeMax = 1.8f;
        internal const float DefTreeH = 40f;
        /// <summary>
        /// Extra factor applied in TreeChance. With the default multiplier the chance is 0.04 × 3.5
        /// × 1.17 = 0.1638 per zone.
        /// </summary>
        internal const float TreeFill = 1.17f;
        internal const int DefShootMin = 1;
        internal const int DefShootMax = 2;
        internal const float DefShootSMin = 2.5f;
        internal const float DefShootSMax = 4f;
        internal const float DefRemChance = 0.4f;
        internal const int DefRemMax = 3;

        // Bieżące ustawienia.
        internal static volatile bool TreeOn = true;
        internal static volatile bool ShootOn = true;
        internal static volatile bool RemOn = true;
        internal static float TreeMaxH = 40f;
        internal static float TreeMul = 3.5f;
        internal static float TreeMin = 1.3f;
        internal static float TreeMax = 1.8f;
        internal static float ShootSMin = 2.5f;
        internal static float ShootSMax = 4f;
        internal static float RemChance = 0.4f;
        internal static int ShootMin = 1;
        internal static int ShootMax = 2;
        internal static int RemMax = 3;

        // Bryły kolizji drzewa i pędów.
        internal static readonly MagiaKraina4187Rules.TreeDim TreeDim =
            new MagiaKraina4187Rules.TreeDim(1.0, 6.0, 8.0, 25.0);
        internal static readonly MagiaKraina4187Rules.TreeDim ShootDim =
            new MagiaKraina4187Rules.TreeDim(0.7, 5.5, 5.0, 14.0);

        internal static double TreeChance(float mul)
        {
            // Clamped to [0, 1]: a multiplier of 1000 gives 1, and a negative one gives 0.
            return Math.Min(1.0, Math.Max(0.0, (double)(0.04f * mul * TreeFill)));
        }

        // Skala przycięta tak, by wysokość × skala nie przekroczyła sufitu.
        internal static float CapMul(float mul, float h, float maxH)
        {
            // A non-positive scale or height returns 1, and a maxH of 0 or less disables the cap.
            // For example, with h = 25, mul = 2 and maxH = 40, the height 50 exceeds 40, so the
            // scale drops to 40 / 25 = 1.6.
            if (mul <= 0f || h <= 0f) return 1f;
            if (maxH > 0f && h * mul > maxH) mul = maxH / h;
            return mul;
        }

        // === Geometria ===

        private static double Slope(int seed, double x, double z)
        {
            // Central differences with 1 m steps on Kraina height. The result is the gradient
            // magnitude, so 0.25 means about a 0.25 m rise per metre.
            double gx = (MagiaKraina4178BiomRules.Height(seed, x + 1d, z)
                         - MagiaKraina4178BiomRules.Height(seed, x - 1d, z)) * 0.5;
            double gz = (MagiaKraina4178BiomRules.Height(seed, x, z + 1d)
                         - MagiaKraina4178BiomRules.Height(seed, x, z - 1d)) * 0.5;
            return Math.Sqrt(gx * gx + gz * gz);
        }

        private static bool Rim(int seed, double x, double z, double h)
        {
            // Samples eight directions 9 m away at 45° steps. A single point at least 6 m lower
            // marks the spot as a ridge edge.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                if (h - MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(a) * 9.0,
                    z + Math.Sin(a) * 9.0) >= 6d) return true;
            }
            return false;
        }

        private static bool Near(List<MagiaKraina4179PlaceRules.Spot> l, double x, double z,
            double r, bool bridgesOnly)
        {
            foreach (var p in l)
            {
                // With bridgesOnly set, all other spots are ignored. Bridges always get 10 m added
                // to r, so r = 0 still keeps a 10 m gap from them.
                if (bridgesOnly && !p.Bridge) continue;
                double m = p.Bridge ? r + 10d : r;
                double dx = p.X - x, dz = p.Z - z;
                if (dx * dx + dz * dz < m * m) return true;
            }
            return false;
        }

        // Usuwa pozostałe pozycje (poza mostami i zasobami olbrzymów) w promieniu r.
        private static void ClearAround(List<MagiaKraina4179PlaceRules.Spot> l, double x, double z,
            double r, int keepFrom)
        {
            // Runs backward from keepFrom − 1 so that RemoveAt does not shift entries still to be
            // visited. Place passes the full count before calling AddRange, so the new spots are
            // never removed.
            for (int i = keepFrom - 1; i >= 0; i--)
            {
                var p = l[i];
                if (p.Bridge || p.Cluster == TreeCluster || p.Cluster == ShootCluster
                    || p.Cluster == RemainsCluster) continue;
                double dx = p.X - x, dz = p.Z - z;
                if (dx * dx + dz * dz < r * r) l.RemoveAt(i);
            }
        }

        private static bool Open(int seed, double x, double z, out double h)
        {
            double dist;
            h = MagiaKraina4178BiomRules.Sample(seed, x, z, out dist);
            // Rejects points where the Kraina weight is under 0.9 or the height is under 32 m.
            if (MagiaKraina4178BiomRules.Weight(seed, x, z) < 0.9 || h < 32d) return false;
            // Also rejects any point that has a neighbour 12 m away standing more than 4 m higher,
            // so higher ground must not rise close by.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                if (MagiaKraina4178BiomRules.Height(seed, x + Math.Cos(a) * 12.0,
                    z + Math.Sin(a) * 12.0) - h > 4d) return false;
            }
            return true;
        }

        // === Rozsiew strefy ===

        internal static int Place(int seed, int zx, int zz, List<MagiaKraina4179PlaceRules.Spot> outList)
        {
            // Zone centre in world metres. Candidates stray less than half a zone from it: ±28 m
            // for the tree, ±29 m for shoots and ±24 m for remains.
            double zoneX = zx * 64d, zoneZ = zz * 64d;
            // Zones whose centre lies outside Kraina return 0 and leave outList untouched.
            if (!MagiaKraina4178BiomRules.IsKraina(seed, zoneX, zoneZ)) return 0;
            // heightAt lets TreeClear sample the same seeded terrain that the other checks here
            // use.
            Func<double, double, double> heightAt =
                (x, z) => MagiaKraina4178BiomRules.Height(seed, x, z);
            var local = new List<MagiaKraina4179PlaceRules.Spot>(MaxSpots);

            // Drzewo jotunów.
            if (TreeOn)
            {
                // Each category has its own salted Rng, so switching one category off does not
                // change the random draws of the others.
                var rt = new Rng(seed, zx, zz, 4198);
                if (rt.U() < TreeChance(TreeMul))
                {
                    // The scale is drawn once per zone, before the placement tries. If TreeMax is
                    // below TreeMin, Math.Max collapses the range, so the scale is TreeMin.
                    float sc = (float)(TreeMin + (Math.Max(TreeMin, TreeMax) - TreeMin) * rt.U());
                    // Up to 24 tries. The first point that passes every check is used, and the
                    // loop stops there.
                    for (int tr = 0; tr < 24; tr++)
                    {
                        double tx = zoneX + (rt.U() - 0.5) * 56;
                        double tz = zoneZ + (rt.U() - 0.5) * 56;
                        double hh;
                        if (!Open(seed, tx, tz, out hh)) continue;
                        if (Slope(seed, tx, tz) > 0.25) continue;
                        // Uses r = 0 with bridgesOnly, so only the 10 m bridge margin applies;
                        // spots already in outList that are not bridges do not block the tree.
                        if (Near(outList, tx, tz, 0d, true)) continue;
                        string treereason;
                        if (!MagiaKraina4187Rules.TreeClear(heightAt, tx, tz, TreeDim, sc, 0.3,
                                out treereason)) continue;
                        local.Add(new MagiaKraina4179PlaceRules.Spot {
                            Id = "T:" + JotunTree,
                            X = tx, Z = tz, Yaw = (float)(rt.U() * 360), Scale = sc,
                            Sink = 0.3f, Cluster = TreeCluster });
                        break;
                    }
                }
            }
            // Pędy Yggdrasila na krawędziach wzniesień.
            if (ShootOn && ShootMax > 0)
            {
                var rs = new Rng(seed, zx, zz, 4199);
                // want lies between the two limits in either order, with the lower limit clamped
                // to 0. The defaults 1 and 2 give 1 + I(2), so 1 or 2 shoots.
                int imin = Math.Max(0, Math.Min(ShootMin, ShootMax));
                int want = imin + rs.I(Math.Max(ShootMin, ShootMax) - imin + 1);
                int placed = 0;
                for (int tr = 0; tr < 24 && placed < want; tr++)
                {
                    // Position, scale and prefab are drawn before any check, so every try,
                    // rejected or not, consumes these four draws.
                    double sx = zoneX + (rs.U() - 0.5) * 58;
                    double sz = zoneZ + (rs.U() - 0.5) * 58;
                    float scale = (float)(ShootSMin + (Math.Max(ShootSMin, ShootSMax) - ShootSMin) * rs.U());
                    string pick = Shoots[rs.I(Shoots.Length)];
                    double dsteep;
                    double hh = MagiaKraina4178BiomRules.Sample(seed, sx, sz, out dsteep);
                    // Compared with the tree, shoots use a lower height floor of 31 m and a looser
                    // slope limit, and skip Open's surrounding-ground test. In exchange, they
                    // require a ridge edge through Rim.
                    if (MagiaKraina4178BiomRules.Weight(seed, sx, sz) < 0.9) continue;
                    if (hh < 31d) continue;
                    if (Slope(seed, sx, sz) > 0.35) continue;
                    if (!Rim(seed, sx, sz, hh)) continue;
                    if (Near(outList, sx, sz, 0d, true)) continue;
                    // Keeps 20 m from the tree and from earlier shoots of this zone. local holds
                    // no bridges, so r is used as given.
                    if (Near(local, sx, sz, 20, false)) continue;
                    string reason;
                    if (!MagiaKraina4187Rules.TreeClear(heightAt, sx, sz, ShootDim, scale, 0.3, out reason)) continue;
                    local.Add(new MagiaKraina4179PlaceRules.Spot {
                        Id = "T:" + pick,
                        X = sx, Z = sz, Yaw = (float)(rs.U() * 360), Scale = scale, Sink = 0.3f,
                        Cluster = ShootCluster });
                    placed++;
                }
            }
            // Szczątki olbrzymów: jedna grupa, najwyżej jedne żebra.
            if (RemOn && RemMax > 0)
            {
                var rr = new Rng(seed, zx, zz, 4200);
                // A single roll decides whether the zone gets a remains group at all; the default
                // chance is 0.4.
                if (rr.U() < RemChance)
                    for (int tr = 0; tr < 20; tr++)
                    {
                        // Up to 20 tries. The first centre that passes Open, the 0.2 slope limit
                        // and the spacing checks is used, after which the loop breaks.
                        double sx = zoneX + (rr.U() - 0.5) * 48;
                        double sz = zoneZ + (rr.U() - 0.5) * 48;
                        double hh;
                        if (!Open(seed, sx, sz, out hh)) continue;
                        if (Slope(seed, sx, sz) > 0.2) continue;
                        if (Near(outList, sx, sz, 0d, true)) continue;
                        if (Near(local, sx, sz, 14, false)) continue;
                        // Between 1 and min(3, RemMax) pieces, so the defaults give 1 to 3.
                        int nr = 1 + rr.I(Math.Min(3, RemMax));
                        bool usedRibs = false;
                        for (int r = 0; r < nr; r++)
                        {
                            double a = rr.U() * Math.PI * 2;
                            // The first piece sits on the accepted centre, and later ones lie 4–10
                            // m away at random angles.
                            double d = r == 0 ? 0 : 4 + 6 * rr.U();
                            double x = sx + Math.Cos(a) * d;
                            double z = sz + Math.Sin(a) * d;
                            string pick = Remains[rr.I(Remains.Length)];
                            // A second giant_ribs draw is replaced by Remains[0], so a group holds
                            // at most one ribs.
                            if (pick == Ribs && usedRibs) pick = Remains[0];
                            if (pick == Ribs) usedRibs = true;
                            double dd;
                            double y = MagiaKraina4178BiomRules.Sample(seed, x, z, out dd);
                            // Failing pieces are dropped without a retry. The first piece sits on
                            // the centre, which already passed the stricter 32 m height and 0.2
                            // slope tests and differs from hh by 0.
                            if (y < 31d) continue;
                            if (Math.Abs(y - hh) > 2.5) continue;
                            if (Slope(seed, x, z) > 0.35) continue;
                            local.Add(new MagiaKraina4179PlaceRules.Spot {
                                Id = "T:" + pick,
                                X = x, Z = z, Yaw = (float)(rr.U() * 360), Scale = 1f,
                                Sink = 0.4f, Align = 0.6f, Cluster = RemainsCluster });
                        }
                        break;
                    }
            }
            // When nothing was placed, outList is left unchanged.
            if (local.Count == 0) return 0;
            // Removes existing non-bridge, non-giant spots from outList within 4 m of remains, and
            // within Trunk × scale + 1.5 m of trees and shoots, using each object's own TreeDim.
            foreach (var p in local)
                ClearAround(outList, p.X, p.Z, p.Cluster == RemainsCluster ? 4.0
                    : (p.Cluster == TreeCluster ? TreeDim.Trunk : ShootDim.Trunk) * p.Scale + 1.5,
                    outList.Count);
            outList.AddRange(local);
            return local.Count;
        }

        /// <summary>
        /// Small xorshift generator keyed by seed, zone coordinates and salt. The same four inputs
        /// always produce the same sequence.
        /// </summary>
        private sealed class Rng
        {
            private uint s;

            internal Rng(int seed, int zx, int zz, int salt)
            {
                // Unchecked multiplications by four odd constants, XORed together, combine all
                // four inputs into one 32-bit state, with overflow wrapping.
                s = unchecked((uint)seed * 0x9E3779B1u ^ (uint)zx * 0x85EBCA77u
                    ^ (uint)zz * 0xC2B2AE35u ^ (uint)salt * 0x27D4EB2Fu);
                // Zero is a fixed point of xorshift, so a state of zero would stay zero forever;
                // it is replaced by 1.
                if (s == 0) s = 1u;
                // Two warm-up steps spread the mixed seed before the first value is handed out.
                Next();
                Next();
            }

            internal uint Next()
            {
                // xorshift32 step with shifts of 13, 17 and 5.
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                return s;
            }

            /// <summary>
            /// The low 24 bits divided by 2^24, giving a value in [0, 1) with 24-bit resolution.
            /// </summary>
            internal double U() { return (Next() & 0xFFFFFF) / 16777216.0; }

            /// <summary>
            /// Index in [0, n). The modulo keeps the result below n, and any n of 0 or less yields
            /// 0.
            /// </summary>
            internal int I(int n) { return (int)(U() * n) % Math.Max(1, n); }
        }

        // === Test ===

        internal static bool SelfTest(out string why)
        {
            why = null;
            // With the defaults, TreeChance is 0.04 × 3.5 × 1.17 = 0.1638. The 1000 and -1 cases
            // check both ends of the clamp.
            if (Math.Abs(TreeChance(DefTreeMul) - 0.1638f) > 1e-6
                || TreeChance(1000) != 1.0 || TreeChance(-1) != 0.0) { why = "szansa drzewa"; return false; }
            // For heights of 22–28 m and every default scale step, the capped tree must stay
            // within 40 m and its scale must not drop below 1. For example, 28 × 1.8 = 50.4 is cut
            // to 40 / 28 ≈ 1.43.
            for (float h = 22f; h <= 28f; h += 0.5f)
                for (float m = DefTreeMin; m <= DefTreeMax + 0.0001f; m += 0.05f)
                {
                    if (h * CapMul(m, h, DefTreeH) > DefTreeH + 0.001f || CapMul(m, h, DefTreeH) < 1f)
                    { why = "wysokość drzewa ponad " + DefTreeH; return false; }
                }
            // CapMul(2, 25, 40) is 40 / 25 = 1.6, and a scale of 1.3 on a 22 m tree stays at 1.3
            // because 28.6 ≤ 40.
            if (CapMul(DefTreeMin, 22f, DefTreeH) != DefTreeMin
                || CapMul(0f, 25f, DefTreeH) != 1f || Math.Abs(CapMul(2f, 25f, DefTreeH) - 1.6f) > 1e-5f)
            { why = "CapMul"; return false; }
            if (TreeChance(DefTreeMul) < 0.12 || TreeChance(DefTreeMul) > 0.168)
            { why = "mnożnik poza 3–4"; return false; }

            // A fixed seed over a 30 × 40 block of zones. At least 200 of these zones must turn
            // out to be Kraina.
            int seed = 20261127, worlds = 0, trees = 0, shoots = 0, loose = 0, withL = 0, rodMax = 0;
            var l = new List<MagiaKraina4179PlaceRules.Spot>();
            var l2 = new List<MagiaKraina4179PlaceRules.Spot>();
            for (int zx = 120; zx < 150; zx++)
                for (int zz = -20; zz < 20; zz++)
                {
                    // Zones outside Kraina must produce nothing.
                    if (!MagiaKraina4178BiomRules.IsKraina(seed, zx * 64d, zz * 64d))
                    {
                        l.Clear();
                        if (Place(seed, zx, zz, l) != 0) { why = "poza krainą"; return false; }
                        continue;
                    }
                    worlds++;
                    l.Clear();
                    l2.Clear();
                    // Each zone is placed twice into freshly cleared lists. Counts, ids, X and
                    // scale must match.
                    int a = Place(seed, zx, zz, l), b = Place(seed, zx, zz, l2);
                    if (a != b || l.Count != l2.Count) { why = "niedeterministycznie"; return false; }
                    for (int i = 0; i < l.Count; i++)
                        if (l[i].Id != l2[i].Id || l[i].X != l2[i].X || l[i].Scale != l2[i].Scale)
                        { why = "niedeterministycznie"; return false; }
                    if (a > rodMax) rodMax = a;
                    int dt = 0, ds = 0, dl = 0, dr = 0;
                    foreach (var o in l)
                    {
                        if (o.Cluster == TreeCluster)
                        {
                            dt++;
                            // Place runs with the current static settings, so these scale checks
                            // use TreeMin and TreeMax rather than the defaults.
                            if (o.Scale < TreeMin - 1e-4 || o.Scale > TreeMax + 1e-4)
                            { why = "skala drzewa"; return false; }
                        }
                        else if (o.Cluster == ShootCluster)
                        {
                            ds++;
                            if (o.Scale < ShootSMin - 1e-4 || o.Scale > ShootSMax + 1e-4
                                || Array.IndexOf(Shoots, MagiaKraina4179PlaceRules.TreeName(o.Id)) < 0)
                            { why = "pęd"; return false; }
                        }
                        else if (o.Cluster == RemainsCluster)
                        {
                            dl++;
                            if (MagiaKraina4179PlaceRules.TreeName(o.Id) == Ribs) dr++;
                            if (o.Scale != 1f
                                || Array.IndexOf(Remains, MagiaKraina4179PlaceRules.TreeName(o.Id)) < 0)
                            { why = "szczątki"; return false; }
                        }
                    }
                    // Per-zone limits: at most one tree, ShootMax shoots, three remains pieces and
                    // one ribs.
                    if (dt > 1 || ds > ShootMax || dl > 3 || dr > 1)
                    { why = "za dużo w strefie " + dt + "/" + ds + "/" + dl + "/" + dr; return false; }
                    trees += dt;
                    shoots += ds;
                    loose += dl;
                    if (dl > 0) withL++;
                }
            // Aggregate checks follow. There must be enough Kraina zones and every category must
            // appear. The tree rate must lie between 0.1 and the default chance plus 0.02. The
            // remains-group rate must be at most 0.4 plus 0.02.
            if (worlds < 200) { why = "za mało stref krainy w próbie " + worlds; return false; }
            if (rodMax > MaxSpots) { why = "limit"; return false; }
            if (trees == 0 || shoots == 0 || withL == 0)
            { why = "brak olbrzymów w próbie " + trees + "/" + shoots + "/" + withL; return false; }
            double td = (double)trees / worlds, rem = (double)withL / worlds;
            if (td > TreeChance(DefTreeMul) + 0.02 || td < 0.1f) { why = "drzew za dużo albo za mało " + td.ToString("0.000"); return false; }
            if (rem > DefRemChance + 0.02f) { why = "szczątków za dużo " + rem.ToString("0.000"); return false; }
            return true;
        }
    }
}
