/*
 * Fits the plank layout to a prefab's measured footprint instead of a fixed snap. FromPoints turns
 * local XZ snap points into a centred box, and Translate re-expresses that box relative to a
 * filter offset. FitToSnap sizes planks to the box minus 2 mm per side, and FitCenter picks the
 * box centre or a caller fallback. MeshXz, EdgesWithinInset and AdjacentNoOverlap then measure the
 * resulting mesh bounds against the box and against a neighbouring tile. The plank count and gap
 * ratio come from MagiaTeczoweDeski4169Rules, so both classes depend on those constants.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// private 0.41.70 — kanon _magiaTeczowe4170_* (czysta geometria).
    /// AABB płytek z wbudowanych punktów snapowych (lokalne XZ prefabu),
    /// wyśrodkowanie, inset 2 mm, wpasowanie do wymiarów AABB.
    /// </summary>
    internal static class MagiaTeczoweDeski4170Rules
    {
        internal const float Inset = 0.002f;
        /// <summary>
        /// Smallest box side, in metres, that FromPoints accepts; a narrower span on either axis is
        /// rejected.
        /// </summary>
        internal const float MinSpan = 0.4f;

        /// <summary>
        /// Axis-aligned XZ box given by its centre (Cx, Cz) and full size (Sx, Sz); Ok is false for
        /// the default value and after a failed FromPoints.
        /// </summary>
        internal struct SnapBox
        {
            public float Cx, Cz, Sx, Sz;
            public bool Ok;
        }

        /// <summary>
        /// Bounding box of paired X/Z points. It fails, leaving the box at default with Ok false,
        /// when either list is null or empty, the counts differ, or either span is under MinSpan.
        /// Corners (−1,−1)…(1,1) give centre (0,0) and size 2×2.
        /// </summary>
        internal static bool FromPoints(IList<float> xs, IList<float> zs, out SnapBox box)
        {
            box = default(SnapBox);
            if (xs == null || zs == null || xs.Count == 0 || xs.Count != zs.Count)
                return false;
            float minX = xs[0], maxX = xs[0], minZ = zs[0], maxZ = zs[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (xs[i] < minX) minX = xs[i];
                if (xs[i] > maxX) maxX = xs[i];
                if (zs[i] < minZ) minZ = zs[i];
                if (zs[i] > maxZ) maxZ = zs[i];
            }
            float spanX = maxX - minX, spanZ = maxZ - minZ;
            if (spanX < MinSpan || spanZ < MinSpan) return false;
            box.Cx = (minX + maxX) * 0.5f;
            box.Cz = (minZ + maxZ) * 0.5f;
            box.Sx = spanX;
            box.Sz = spanZ;
            box.Ok = true;
            return true;
        }

        /// <summary>
        /// 0.41.71: offset filtra → wyśrodkowanie w LOKALNYM AABB.
        /// </summary>
        internal static SnapBox Translate(SnapBox piece, float filterX, float filterZ)
        {
            // Only the centre moves; size and Ok are copied, so a failed box stays failed.
            // Shifting a box centred at 0 by filter (0.5, 0) gives Cx = −0.5.
            SnapBox o = piece;
            o.Cx = piece.Cx - filterX;
            o.Cz = piece.Cz - filterZ;
            return o;
        }

        /// <summary>Wpasowanie do AABB (docelowa = rozmiar − 4 mm).</summary>
        internal static MagiaTeczoweDeski4169Rules.Fit FitToSnap(
            string vanilla, SnapBox box)
        {
            float snap = MagiaTeczoweDeski4169Rules.SnapOf(vanilla);
            // The plank count comes from the nominal snap, not from the box, so a 2×2 tile gets 10
            // planks and a 1×1 tile 5 whatever its points measure.
            int n = MagiaTeczoweDeski4169Rules.PlankCount(snap);
            // Without a valid box, the nominal snap is used for both sides.
            float bw = box.Ok ? box.Sx : snap;
            float bl = box.Ok ? box.Sz : snap;
            // Inset comes off both sides, so a 2 m box leaves 1.996 m; each side is then raised to
            // at least 0.05 m.
            float w = bw - 2f * Inset;
            float l = bl - 2f * Inset;
            if (w < 0.05f) w = 0.05f;
            if (l < 0.05f) l = 0.05f;

            const float gr = MagiaTeczoweDeski4169Rules.Gap / MagiaTeczoweDeski4169Rules.PlankW;
            float denom = n * 1f + (n - 1) * gr;
            if (denom < 1e-6f) denom = 1f;
            // Planks are scaled to fill w exactly; width and length may differ here, because each
            // comes from its own box side.
            float plankW = w / denom;

            MagiaTeczoweDeski4169Rules.Fit f;
            f.N = n;
            f.PlankW = plankW;
            f.Gap = plankW * gr;
            f.Width = w;
            f.Length = l;
            return f;
        }

        internal static void FitCenter(
            SnapBox box, float fallbackCx, float fallbackCz, out float cx, out float cz)
        {
            // A valid box always wins; the fallback is used only when Ok is false.
            if (box.Ok) { cx = box.Cx; cz = box.Cz; return; }
            cx = fallbackCx;
            cz = fallbackCz;
        }

        /// <summary>
        /// Mesh bounds in XZ are the centre plus or minus the half-extents from MaxExtent. For a
        /// fit built from a 0…2 box and centred at (1,1), this gives 0.002…1.998 on both axes.
        /// </summary>
        internal static void MeshXz(
            MagiaTeczoweDeski4169Rules.Fit f, float cx, float cz,
            out float minX, out float maxX, out float minZ, out float maxZ)
        {
            float mw, ml;
            MagiaTeczoweDeski4169Rules.MaxExtent(f, out mw, out ml);
            minX = cx - mw; maxX = cx + mw;
            minZ = cz - ml; maxZ = cz + ml;
        }

        /// <summary>
        /// Checks that the mesh lies inside the box (1e-6 tolerance) and that each of the four
        /// edges sits Inset inside the matching box edge (1e-5 tolerance). This holds only when the
        /// fit's size comes from a box of this size and the centre is the box centre; any shift
        /// moves one edge closer than 2 mm.
        /// </summary>
        internal static bool EdgesWithinInset(
            SnapBox snap, MagiaTeczoweDeski4169Rules.Fit f, float cx, float cz,
            out string why)
        {
            why = "";
            if (!snap.Ok) { why = "brak AABB punktów"; return false; }
            float mx0, mx1, mz0, mz1;
            MeshXz(f, cx, cz, out mx0, out mx1, out mz0, out mz1);
            float ax0 = snap.Cx - snap.Sx * 0.5f, ax1 = snap.Cx + snap.Sx * 0.5f;
            float az0 = snap.Cz - snap.Sz * 0.5f, az1 = snap.Cz + snap.Sz * 0.5f;
            const float eps = 1e-6f;
            if (mx0 < ax0 - eps || mx1 > ax1 + eps ||
                mz0 < az0 - eps || mz1 > az1 + eps)
            { why = "siatka poza AABB punktów"; return false; }
            if (Math.Abs((mx0 - ax0) - Inset) > 1e-5f ||
                Math.Abs((ax1 - mx1) - Inset) > 1e-5f ||
                Math.Abs((mz0 - az0) - Inset) > 1e-5f ||
                Math.Abs((az1 - mz1) - Inset) > 1e-5f)
            { why = "krawędź nie 2 mm od punktów " + (mx0 - ax0) + " " + (ax1 - mx1); return false; }
            return true;
        }

        internal static bool AdjacentNoOverlap(
            MagiaTeczoweDeski4169Rules.Fit a, float acx, float acz,
            MagiaTeczoweDeski4169Rules.Fit b, float bcx, float bcz,
            out string why)
        {
            why = "";
            float ax0, ax1, az0, az1, bx0, bx1, bz0, bz1;
            MeshXz(a, acx, acz, out ax0, out ax1, out az0, out az1);
            MeshXz(b, bcx, bcz, out bx0, out bx1, out bz0, out bz1);
            // Intervals overlap only when each starts more than 1e-6 before the other ends, so
            // touching edges do not count.
            bool ox = ax0 < bx1 - 1e-6f && bx0 < ax1 - 1e-6f;
            bool oz = az0 < bz1 - 1e-6f && bz0 < az1 - 1e-6f;
            // A pair is rejected only when it overlaps on both axes; overlap along a single axis
            // is allowed.
            if (ox && oz)
            { why = "sąsiednie płytki zachodzą " + ax1 + " vs " + bx0; return false; }
            return true;
        }

        internal static bool SelfTest(out string why)
        {
            // Expected gap-to-plank ratio, 0.008 / 0.2.
            const float gr = 0.04f;
            SnapBox b;
            if (!FromPoints(new float[] { -1f, 1f, -1f, 1f },
                            new float[] { -1f, -1f, 1f, 1f }, out b) ||
                Math.Abs(b.Cx) > 1e-6f || Math.Abs(b.Cz) > 1e-6f ||
                Math.Abs(b.Sx - 2f) > 1e-6f)
            { why = "AABB wyśrodkowane 2×2"; return false; }

            MagiaTeczoweDeski4169Rules.Fit f = FitToSnap("wood_floor", b);
            if (f.N != 10) { why = "n 2×2"; return false; }
            if (Math.Abs(f.Gap / f.PlankW - gr) > 1e-6f)
            { why = "stosunek szczelin 2×2"; return false; }
            float cx, cz;
            // The fallback (99, 99) must be ignored because box b is valid.
            FitCenter(b, 99f, 99f, out cx, out cz);
            if (Math.Abs(cx) > 1e-6f || Math.Abs(cz) > 1e-6f)
            { why = "środek wyśrodkowany"; return false; }
            if (!EdgesWithinInset(b, f, cx, cz, out why)) return false;

            SnapBox c;
            if (!FromPoints(new float[] { 0f, 2f, 0f, 2f },
                            new float[] { 0f, 0f, 2f, 2f }, out c) ||
                Math.Abs(c.Cx - 1f) > 1e-6f || Math.Abs(c.Cz - 1f) > 1e-6f)
            { why = "AABB narożnik"; return false; }
            MagiaTeczoweDeski4169Rules.Fit g = FitToSnap("wood_floor", c);
            if (g.N != 10) { why = "n narożnik"; return false; }
            FitCenter(c, 0f, 0f, out cx, out cz);
            if (Math.Abs(cx - 1f) > 1e-6f || Math.Abs(cz - 1f) > 1e-6f)
            { why = "środek narożnik nie w (1,1)"; return false; }
            if (!EdgesWithinInset(c, g, cx, cz, out why)) return false;
            float mx0, mx1, mz0, mz1;
            MeshXz(g, cx, cz, out mx0, out mx1, out mz0, out mz1);
            // A 0…2 box centred at (1,1) must yield mesh edges at 0.002 and 1.998.
            if (Math.Abs(mx0 - Inset) > 1e-5f || Math.Abs(mx1 - 1.998f) > 1e-5f)
            { why = "krawędzie narożnik " + mx0 + " " + mx1; return false; }

            // A filter offset of (0.5, 0) moves the local centre to (−0.5, 0) while the size stays
            // 2.
            SnapBox off = Translate(b, 0.5f, 0f);
            if (Math.Abs(off.Cx + 0.5f) > 1e-6f || Math.Abs(off.Cz) > 1e-6f ||
                Math.Abs(off.Sx - 2f) > 1e-6f)
            { why = "filtr offset: lokalny środek"; return false; }
            MagiaTeczoweDeski4169Rules.Fit h = FitToSnap("wood_floor", off);
            if (h.N != 10) { why = "n offset"; return false; }
            FitCenter(off, 0f, 0f, out cx, out cz);
            if (Math.Abs(cx + 0.5f) > 1e-6f) { why = "offset nie używa lokalnego AABB"; return false; }
            if (!EdgesWithinInset(off, h, cx, cz, out why)) return false;

            SnapBox e1;
            if (!FromPoints(new float[] { -0.5f, 0.5f, -0.5f, 0.5f },
                            new float[] { -0.5f, -0.5f, 0.5f, 0.5f }, out e1))
            { why = "AABB 1×1"; return false; }
            MagiaTeczoweDeski4169Rules.Fit i = FitToSnap("wood_floor_1x1", e1);
            if (i.N != 5) { why = "n 1×1"; return false; }
            if (Math.Abs(i.Gap / i.PlankW - gr) > 1e-6f)
            { why = "stosunek 1×1"; return false; }
            FitCenter(e1, 3f, 3f, out cx, out cz);
            if (!EdgesWithinInset(e1, i, cx, cz, out why)) return false;

            // Fitting the same box again still gives 10, since n depends only on the tile name.
            if (FitToSnap("wood_floor", b).N != 10) { why = "n niezależne od filtra"; return false; }

            /* sąsiedzi bez zachodzenia: dwie 2×2 obok siebie */
            SnapBox pL, pR;
            // Two 2×2 tiles share the edge x = 2; their meshes end at 1.998 and start at 2.002,
            // leaving a 4 mm seam.
            FromPoints(new float[] { 0f, 2f, 0f, 2f }, new float[] { 0f, 0f, 2f, 2f }, out pL);
            FromPoints(new float[] { 2f, 4f, 2f, 4f }, new float[] { 0f, 0f, 2f, 2f }, out pR);
            MagiaTeczoweDeski4169Rules.Fit u = FitToSnap("wood_floor", pL);
            MagiaTeczoweDeski4169Rules.Fit v = FitToSnap("wood_floor", pR);
            float pcx, pcz, pcx2, pcz2;
            FitCenter(pL, 0f, 0f, out pcx, out pcz);
            FitCenter(pR, 0f, 0f, out pcx2, out pcz2);
            if (!AdjacentNoOverlap(u, pcx, pcz, v, pcx2, pcz2, out why)) return false;
            float ax0, ax1, az0, az1, bx0, bx1;
            MeshXz(u, pcx, pcz, out ax0, out ax1, out az0, out az1);
            MeshXz(v, pcx2, pcz2, out bx0, out bx1, out az0, out az1);
            if (ax1 >= bx0 - 1e-6f)
            { why = "styk A/B " + ax1 + " " + bx0; return false; }

            /* 1×1 sąsiadujące */
            SnapBox sL, sR;
            FromPoints(new float[] { 0f, 1f, 0f, 1f }, new float[] { 0f, 0f, 1f, 1f }, out sL);
            FromPoints(new float[] { 1f, 2f, 1f, 2f }, new float[] { 0f, 0f, 1f, 1f }, out sR);
            MagiaTeczoweDeski4169Rules.Fit su = FitToSnap("wood_floor_1x1", sL);
            MagiaTeczoweDeski4169Rules.Fit sv = FitToSnap("wood_floor_1x1", sR);
            float scx, scz, scx2, scz2;
            if (su.N != 5 || sv.N != 5) { why = "n sąsiad 1×1"; return false; }
            FitCenter(sL, 0f, 0f, out scx, out scz);
            FitCenter(sR, 0f, 0f, out scx2, out scz2);
            if (!EdgesWithinInset(sL, su, scx, scz, out why)) return false;
            if (!AdjacentNoOverlap(su, scx, scz, sv, scx2, scz2, out why)) return false;

            // A default SnapBox has Ok false, so the fallback centre must come back unchanged.
            FitCenter(default(SnapBox), 0.37f, -0.2f, out cx, out cz);
            if (Math.Abs(cx - 0.37f) > 1e-6f || Math.Abs(cz + 0.2f) > 1e-6f)
            { why = "fallback środka"; return false; }

            why = "AABB punktów, inset 2 mm, n 10/5, offset filtra, sąsiedzi bez zachodzenia";
            return true;
        }
    }
}
