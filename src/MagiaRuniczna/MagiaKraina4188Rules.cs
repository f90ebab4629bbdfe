/*
 * Places a model against a steep terrain face. Place takes the spot's placement kind (the Wall
 * value), tries up to eight shifted positions from Try, and builds an orientation frame with Axes.
 * It rotates and scales the model's local vertices into the caller's buffers, then accepts the
 * first pose that passes WallFit (and CrownFree for Wall 2). Vines (Wall 4) first go through
 * VineLean, which searches for the set-back and lean that keep the vine nearest the face. Terrain
 * is always read through the supplied vertex height function, and SelfTest checks the pieces on
 * simple synthetic height fields.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaKraina4188Rules
    {
        /// <summary>
        /// Vine tolerances are in world units after scaling. VineGap and VineBury bound how far the
        /// vine's offset from the face may leave the model's z range, and VineBarAir is how far the
        /// ground beside the top bar may drop below it.
        /// </summary>
        internal const double VineGap = 0.45;
        internal const double VineBury = 0.35;
        internal const double VineBarAir = 0.20;
        internal const double VineBarDepth = 0.05;
        /// <summary>
        /// Each vine is checked at VineSteps points along its length, and a lean is usable only if
        /// at least VineMinSteps consecutive points pass.
        /// </summary>
        internal const int VineSteps = 8;
        internal const int VineMinSteps = 5;
        /// <summary>
        /// The count of candidate offsets comes from the TrySide table, so TryIn must be at least
        /// as long.
        /// </summary>
        internal static int Tries { get { return TrySide.Length; } }
        /// <summary>
        /// Returns the slope angle in degrees from central differences one unit either side of (x,
        /// z), with the downhill unit normal in nx/nz. For example, ground falling by 2 per unit in
        /// +x gives sx = -2, h = 2, normal (1, 0) and atan(2) ≈ 63.4°.
        /// </summary>
        internal static double FaceAt(Func<int, int, double> vertex, double x, double z, out double nx, out double nz)
        { double sx = (MagiaKraina4179PlaceRules.Ground(vertex, x + 1, z) - MagiaKraina4179PlaceRules.Ground(vertex, x - 1, z)) / 2.0;
          double sz = (MagiaKraina4179PlaceRules.Ground(vertex, x, z + 1) - MagiaKraina4179PlaceRules.Ground(vertex, x, z - 1)) / 2.0;
          double h = Math.Sqrt(sx * sx + sz * sz);
          // A flat patch has no downhill direction, so +x is used as the normal.
          if (h < 1e-6) { nx = 1; nz = 0; return 0.0; }
          nx = -sx / h; nz = -sz / h;
          return Math.Atan(h) * 180.0 / Math.PI; }
        /// <summary>
        /// Gives a repeatable pseudo-random value in [0, 1) from a position, so the same spot
        /// always gets the same jitter.
        /// </summary>
        internal static float Hash(double x, double z) { return Math.Abs((float)Math.Sin((float)(x * 12.9898 + z * 78.233)) * 43758.5453f) % 1.0f; }
        /// <summary>
        /// Yaw in degrees that turns the model's crown centre offset (cx, cz) toward the face
        /// normal, plus up to ±30° of jitter. With offset (2, 0), normal (0, 1) and h = 0.5, this
        /// gives 0 − 90 = −90°.
        /// </summary>
        internal static double TreeYaw(double cx, double cz, double nx, double nz, double h)
        { if (cx * cx + cz * cz < 0.09) return h * 360.0;
          return (Math.Atan2(nx, nz) - Math.Atan2(cx, cz)) * 180.0 / Math.PI + (h - 0.5) * 60.0; }
        /// <summary>
        /// Rotates v about the unit axis k by ang radians using Rodrigues' formula.
        /// </summary>
        private static double[] Rot(double[] v, double[] k, double ang)
        { double a = Math.Cos(ang), b = Math.Sin(ang);
          double[] cr = { k[1] * v[2] - k[2] * v[1], k[2] * v[0] - k[0] * v[2], k[0] * v[1] - k[1] * v[0] };
          double d = k[0] * v[0] + k[1] * v[1] + k[2] * v[2];
          return new[] { v[0] * a + cr[0] * b + k[0] * d * (1 - a), v[1] * a + cr[1] * b + k[1] * d * (1 - a), v[2] * a + cr[2] * b + k[2] * d * (1 - a) }; }
        /// <summary>
        /// Returns a 3×3 frame as nine values: the images of local x (0–2), y (3–5) and z (6–8).
        /// Place multiplies local vertices by these columns.
        /// </summary>
        internal static double[] Axes(MagiaKraina4179PlaceRules.Spot s, double h, double treeYaw)
        { double ln = Math.Sqrt(s.Nx * s.Nx + s.Nz * s.Nz);
          double nx = s.Nx / ln, nz = s.Nz / ln;
          // Start with x along the face, y vertical and z out along the normal; kn is the
          // along-face axis used for leaning.
          double[] up = { nz, 0, -nx }, y0 = { 0, 1, 0 }, face = { nx, 0, nz }, kn = { nz, 0, -nx };
          // Trees take their x/z directions from the yaw and then lean about the face axis. For
          // Lean = 30 and yaw 0, local y becomes (sin 30°, cos 30°, 0), i.e. x component 0.5.
          if (s.Wall == 2)
          { double yr = treeYaw * Math.PI / 180.0;
            up = new[] { Math.Cos(yr), 0, -Math.Sin(yr) }; face = new[] { Math.Sin(yr), 0, Math.Cos(yr) };
            double g = s.Lean * Math.PI / 180.0;
            up = Rot(up, kn, g); y0 = Rot(y0, kn, g); face = Rot(face, kn, g); }
          else
          { double r = s.Wall == 1 ? h * 2.0 * Math.PI
                      : s.Wall == 3 ? (h - 0.5) * 16.0 * Math.PI / 180.0
                                    : (h - 0.5) * 10.0 * Math.PI / 180.0;
            double[] axis = (double[])face.Clone();
            up = Rot(up, axis, r); y0 = Rot(y0, axis, r);
            // Wall 1 keeps the face-normal orientation; the others tilt by −Lean about the face
            // axis.
            if (s.Wall != 1)
            { double g = -s.Lean * Math.PI / 180.0;
              up = Rot(up, kn, g); y0 = Rot(y0, kn, g); face = Rot(face, kn, g); } }
          return new[] { up[0], up[1], up[2], y0[0], y0[1], y0[2], face[0], face[1], face[2] }; }
        /// <summary>
        /// Searches set-backs of 0–1 unit into the face and leans of 0–70° in 5° steps. It scores
        /// each pair by missed steps (10 each), the overshoot outside the z range, and the
        /// set-back. It returns true only if some pair reached VineMinSteps, with lean defaulting
        /// to s.Lean otherwise.
        /// </summary>
        internal static bool VineLean(Func<int, int, double> vertex, MagiaKraina4179PlaceRules.Spot s,
            double zMin, double zMax, double top, double halfW,
            out double lean, out double ins, out int steps)
        { lean = s.Lean; ins = 0; steps = 0;
          double nx = s.Nx, nz = s.Nz;
          double cs = s.Scale; double len = s.Len * cs;
          double ox = nz, oz = -nx;
          double best = double.MaxValue;
          for (double back = 0; back <= 1.011; back += 0.25)
          { double sx = s.X - nx * back, sz = s.Z - nz * back;
            // The vine root sits 0.1 below the ground, lowered by the scaled bar height and
            // VineBarDepth; deck is the bar's top.
            double root = MagiaKraina4179PlaceRules.Ground(vertex, sx, sz) - 0.1 - (top * cs + VineBarDepth);
            double deck = root + top * cs;
            // Both bar ends, halfW·scale either side along the face, must have ground no more than
            // VineBarAir under the deck.
            if (MagiaKraina4179PlaceRules.Ground(vertex, sx + ox * halfW * cs, sz + oz * halfW * cs) < deck - VineBarAir) continue;
            if (MagiaKraina4179PlaceRules.Ground(vertex, sx - ox * halfW * cs, sz - oz * halfW * cs) < deck - VineBarAir) continue;
            int g0 = 0;
            // Samples ground every 0.1 from 3 units inward to 6 outward along the normal, at most
            // 91 samples in the shared 128-entry buffers.
            for (double d = -3.0; d <= 6.0 && g0 < gt.Length; g0++, d += 0.1)
            { gt[g0] = d; gg[g0] = MagiaKraina4179PlaceRules.Ground(vertex, sx + nx * d, sz + nz * d); }
            for (double la = 0; la <= 70.01; la += 5)
            { double sa = Math.Sin(la * Math.PI / 180.0), ca = Math.Cos(la * Math.PI / 180.0);
              int ok = 0; double pen = 0;
              for (int i = 1; i <= VineSteps; i++)
              { double r = len * i / VineSteps;
                double zs = root - ca * r;
                // tt is the first sampled distance where the ground drops below this point's
                // height. 99 means the face never gets that low, which ends the vine.
                double tt = 99; for (int k = 0; k < g0; k++) if (gg[k] < zs) { tt = gt[k]; break; }
                if (tt > 90) break;
                // zb is the gap between the face and the vine point, which has moved sin(lean)·r
                // outward.
                double zb = tt - sa * r;
                double above = zMin * cs - zb, below = zb - zMax * cs;
                // A point failing either tolerance ends the run, so ok counts consecutive passing
                // steps only.
                if (above > VineGap || below > VineBury) break;
                ok = i; pen += Math.Max(0, above) + Math.Max(0, below); }
              if (ok < VineMinSteps) continue;
              // With lean ties, the earlier (smaller) lean and set-back win, because only a
              // strictly lower score replaces best.
              double sc = (VineSteps - ok) * 10.0 + pen + back * VineBarAir;
              if (sc < best) { best = sc; lean = la; ins = back; steps = ok; } } }
          return steps >= VineMinSteps; }
        /// <summary>
        /// Candidate offsets: sideways along the face (TrySide) and into the face (TryIn).
        /// </summary>
        private static readonly double[] TrySide = { 0, 0.6, -0.6, 0, 0.6, -0.6, 1.1, -1.1 };
        private static readonly double[] TryIn = { 0, 0, 0, 0.3, 0.3, 0.3, 0, 0 };
        private static readonly double[] gt = new double[128];
        private static readonly double[] gg = new double[128];
        /// <summary>
        /// Returns a copy of s shifted by candidate t, or null when t is out of range or not
        /// allowed for this kind.
        /// </summary>
        internal static MagiaKraina4179PlaceRules.Spot Try(Func<int, int, double> vertex,
            MagiaKraina4179PlaceRules.Spot s, int t)
        { if (t < 0 || t >= Tries) return null;
          // Wall 2 uses only the unshifted spot, and Wall 4 skips the inward shifts because
          // VineLean chooses its own set-back.
          if (s.Wall == 2 && t > 0) return null;
          if (s.Wall == 4 && TryIn[t] > 0) return null;
          double wx = s.Nx, wz = s.Nz;
          double ox = wz, oz = -wx;
          MagiaKraina4179PlaceRules.Spot c = new MagiaKraina4179PlaceRules.Spot
          { Id = s.Id, X = s.X + ox * TrySide[t] - wx * TryIn[t], Z = s.Z + oz * TrySide[t] - wz * TryIn[t],
            Yaw = s.Yaw, Scale = s.Scale, Sink = s.Sink, Align = s.Align, Bridge = s.Bridge,
            Cluster = s.Cluster, Tilt = s.Tilt, Wall = s.Wall, Nx = s.Nx, Nz = s.Nz, Lean = s.Lean, Len = s.Len };
          // Wall 1 and 3 re-read the face at the shifted point. They reject slopes outside 40–88°,
          // and Wall 3 leans by the complement, e.g. an 80° face gives Lean 10.
          if (s.Wall == 1 || s.Wall == 3)
          { double lean = FaceAt(vertex, c.X, c.Z, out double a, out double b);
            if (lean < 40 || lean > 88) return null;
            c.Nx = (float)a; c.Nz = (float)b;
            if (s.Wall == 3) c.Lean = (float)(90 - lean); }
          return c; }
        /// <summary>
        /// Takes the four highest placed vertices. It passes when at most one is at or below the
        /// ground and their centroid is above it. Fewer than four vertices always pass.
        /// </summary>
        internal static bool CrownFree(Func<int, int, double> vertex, double[] rx, double[] ry, double[] rz,
            int n, double px, double py, double pz)
        { if (n < 4) return true;
          int[] o = new int[n];
          for (int i = 0; i < n; i++) o[i] = i;
          Array.Sort(o, delegate(int a, int b) { return ry[b].CompareTo(ry[a]); });
          int inRock = 0; double sx = 0, sy = 0, sz = 0;
          for (int k = 0; k < 4; k++)
          { int i = o[k];
            double x = px + rx[i], y = py + ry[i], z = pz + rz[i];
            sx += x; sy += y; sz += z;
            if (MagiaKraina4179PlaceRules.Ground(vertex, x, z) >= y) inRock++; }
          sx /= 4; sy /= 4; sz /= 4;
          return inRock <= 1 && MagiaKraina4179PlaceRules.Ground(vertex, sx, sz) < sy; }
        /// <summary>
        /// Returns the first accepted pose. rx/ry/rz are overwritten with the placed offsets for
        /// each attempt, and on success px/py/pz, axes and used describe the chosen pose.
        /// </summary>
        internal static bool Place(Func<int, int, double> vertex, MagiaKraina4179PlaceRules.Spot s,
            double[] lx, double[] ly, double[] lz, int n, double[] rx, double[] ry, double[] rz,
            out double px, out double py, out double pz, out double[] axes, out MagiaKraina4179PlaceRules.Spot used)
        { px = py = pz = 0; axes = null; used = null;
          // A near-zero normal cannot orient the frame.
          if (n <= 0 || s.Nx * s.Nx + s.Nz * s.Nz < 1e-4) return false;
          // The jitter comes from the original position, so it stays the same across every shifted
          // try.
          float h = Hash(s.X, s.Z);
          double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue, zmin = double.MaxValue, zmax = double.MinValue;
          for (int i = 0; i < n; i++)
          { xmin = Math.Min(xmin, lx[i]); xmax = Math.Max(xmax, lx[i]);
            ymin = Math.Min(ymin, ly[i]); ymax = Math.Max(ymax, ly[i]);
            zmin = Math.Min(zmin, lz[i]); zmax = Math.Max(zmax, lz[i]); }
          for (int t = 0; t < Tries; t++)
          { MagiaKraina4179PlaceRules.Spot c = Try(vertex, s, t);
            if (c == null) continue;
            if (c.Wall == 4)
            { double lean, back; int steps;
              // The vine bar's half-width is the larger of the model's extents either side of
              // local x = 0.
              if (!VineLean(vertex, c, zmin, zmax, Math.Max(0, ymax), Math.Max(-xmin, xmax), out lean, out back, out steps)) continue;
              c.Lean = (float)lean; c.X -= c.Nx * back; c.Z -= c.Nz * back;
              // A vine that passed fewer than all steps is scaled down in proportion, e.g. 6 of 8
              // steps gives 0.75 of its scale.
              if (steps < VineSteps) c.Scale = (float)(c.Scale * steps / (double)VineSteps);
              c.Sink = (float)(Math.Max(0, ymax) * c.Scale + VineBarDepth); }
            // Trees get up to three leans: base, +10° and +20°, each capped at 60°.
            int ln = c.Wall == 2 ? 3 : 1;
            float baseLean = c.Lean;
            for (int a = 0; a < ln; a++)
            { if (c.Wall == 2) c.Lean = Math.Min(60f, baseLean + 10f * a);
              double ty = (c.Wall == 2) ? TreeYaw((xmin + xmax) / 2, (zmin + zmax) / 2, c.Nx, c.Nz, h) : 0;
              double[] ax = Axes(c, h, ty);
              double cs = c.Scale;
              for (int i = 0; i < n; i++)
              { rx[i] = (ax[0] * lx[i] + ax[3] * ly[i] + ax[6] * lz[i]) * cs;
                ry[i] = (ax[1] * lx[i] + ax[4] * ly[i] + ax[7] * lz[i]) * cs;
                rz[i] = (ax[2] * lx[i] + ax[5] * ly[i] + ax[8] * lz[i]) * cs; }
              // Scale is restored after a rejection so the next lean or offset starts from the
              // same value.
              float was = c.Scale;
              if (!MagiaKraina4179PlaceRules.WallFit(vertex, c, rx, ry, rz, n, ax[3], ax[4], ax[5], out px, out py, out pz)) { c.Scale = was; continue; }
              if (c.Wall == 2 && !CrownFree(vertex, rx, ry, rz, n, px, py, pz)) { c.Scale = was; continue; }
              axes = ax; used = c; return true; } }
          return false; }
        internal static bool SelfTest(out string why)
        { why = "";
          // A vertical step: ground is 20 for x ≤ 0 and 0 beyond.
          Func<int, int, double> flat = delegate(int x, int z) { return x <= 0 ? 20.0 : 0.0; };
          double nx, nz;
          // Ground at 3 ± 1 is zero, so the slope must read as flat.
          double lean = FaceAt(delegate(int x, int z) { return Math.Max(0.0, -x * 2.0); }, 3.0, 0.0, out nx, out nz);
          if (lean > 1.0) { why = "lico na płaskim"; return false; }
          lean = FaceAt(delegate(int x, int z) { return Math.Max(0.0, -x * 2.0) + 100.0; }, -5.0, 0.0, out nx, out nz);
          if (Math.Abs(lean - Math.Atan(2.0) * 180.0 / Math.PI) > 0.5 || nx < 0.99) { why = "lico 63°: " + lean; return false; }
          // A crown offset (2, 0) on a +z wall must end up about (0, 2), i.e. turned out from the
          // wall.
          double yaw = TreeYaw(2.0, 0, 0, 1.0, 0.5) * Math.PI / 180.0;
          double ux = 2.0 * Math.Cos(yaw), uz = -2.0 * Math.Sin(yaw);
          if (uz < 1.9 || Math.Abs(ux) > 0.3) { why = "korona od ściany: " + ux + "," + uz; return false; }
          MagiaKraina4179PlaceRules.Spot v = new MagiaKraina4179PlaceRules.Spot
          { Id = "105", X = -0.3, Z = VineBarAir, Nx = 1f, Nz = 0f, Scale = 1f, Wall = 4, Len = 9f, Lean = 40f };
          double ly, steps_;
          int kx;
          // On a vertical drop the vine should hang nearly straight (lean ≤ 10°) and pass all
          // eight steps.
          if (!VineLean(flat, v, -0.8, 1.2, 0.37, 1.65, out ly, out steps_, out kx) || ly > 10 || kx < 8)
          { why = "liana na pionie: " + ly + " " + kx; return false; }
          // A face falling at 60°, so the best vine lean should fall between 20° and 40°.
          Func<int, int, double> wall60 = delegate(int x, int z) { return x <= 0 ? 40.0 : Math.Max(0.0, 40.0 - x * Math.Tan(Math.PI / 3.0)); };
          v.X = -0.3;
          if (!VineLean(wall60, v, -0.8, 1.2, 0.37, 1.65, out ly, out steps_, out kx) || ly < 20 || ly > 40)
          { why = "liana na 60°: " + ly; return false; }
          Func<int, int, double> noWall = delegate(int x, int z) { return 10.0; };
          // Constant ground never drops below the root, so no lean may pass.
          if (VineLean(noWall, v, -0.8, 1.2, 0.37, 1.65, out steps_, out steps_, out kx))
          { why = "liana bez ściany"; return false; }
          double[] cx2 = { 0, 0, 0, 0, 1, 1, 1, 1 }, cy2 = { 0, 0, 0, 0, 4, 4, 4, 4 }, cz2 = { -1, 1, -1, 1, -1, 1, -1, 1 };
          // Top points at x = 2, height 14 are above flat ground 0; shifted to x = −2 they lie
          // below ground 20 and must fail.
          if (!CrownFree(flat, cx2, cy2, cz2, 8, 1, 10, 0)) { why = "korona w powietrzu"; return false; }
          if (CrownFree(flat, cx2, cy2, cz2, 8, -3, 10, 0)) { why = "korona w skale przeszła"; return false; }
          double[] ax = Axes(new MagiaKraina4179PlaceRules.Spot { Wall = 3, Nx = 1f, Nz = 0f, Lean = 0 }, 0.5, 0);
          if (ax[6] < 0.99 || ax[4] < 0.99) { why = "osie huby"; return false; }
          // Expects local y's x component to be sin 30° = 0.5.
          ax = Axes(new MagiaKraina4179PlaceRules.Spot { Wall = 2, Nx = 1f, Nz = 0f, Lean = 30 }, 0.5, 0);
          if (ax[3] < VineGap || ax[3] > 0.55) { why = "odchylenie drzewka na zewnątrz: " + ax[3]; return false; }
          // A slope of 5.67 per unit is about an 80° face, where the Wall 3 spot should fit.
          Func<int, int, double> sicke = delegate(int x, int z) { return Math.Max(0.0, -x * 5.67) + 30.0; };
          double[] bx = { -0.77, 1.08, -0.77, 1.08, -0.77, 1.08, -0.77, 1.08 }, by = { -0.23, -0.23, 1.67, 1.67, -0.23, -0.23, 1.67, 1.67 }, bz = { 0, 0, 0, 0, 0.38, 0.38, 0.38, 0.38 };
          MagiaKraina4179PlaceRules.Spot huba = new MagiaKraina4179PlaceRules.Spot { Id = "102", X = -1.0, Z = 0.3, Nx = 1f, Nz = 0f, Scale = 1f, Wall = 3, Lean = 10f };
          double[] rx = new double[8], ry = new double[8], rz2 = new double[8];
          double z2;
          double[] axH;
          MagiaKraina4179PlaceRules.Spot used;
          if (!Place(sicke, huba, bx, by, bz, 8, rx, ry, rz2, out nx, out nz, out z2, out axH, out used))
          { why = "huba na ścianie 80°"; return false; }
          // Flat ground gives slope 0 at every try, so Try rejects them all and Place must fail.
          if (Place(noWall, huba, bx, by, bz, 8, rx, ry, rz2, out z2, out nx, out nz, out axH, out used))
          { why = "huba na płaskim przeszła"; return false; }
          return true; }
    }
}
