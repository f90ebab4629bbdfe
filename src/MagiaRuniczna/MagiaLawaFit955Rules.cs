/*
 * Fits edges and radii to a profile given as parallel arrays of heights (ys) and radii (rs), and
 * builds outlines as flat arrays of alternating radius and height values. Fit, Vessel and Chamber
 * each find a lower and an upper edge with their radii. Glass and LampGlass turn such edges into a
 * wall outline, and Pool turns them into a closed pool outline. MapY moves heights from the fixed
 * OrigY0–OrigY1 span into the fitted glass span. FootBand places a band above the widest foot and
 * BandClearsBody checks it; every fitting method writes its defaults before validating input, so
 * its outputs are usable even when it returns false.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna {
    /// <summary>
    /// All lengths share the profile's units; the Def values are what the fitting methods report
    /// when they fail.
    /// </summary>
    internal static class MagiaLawaFit955Rules {
        /// <summary>
        /// Glass extends its span by Overlap past both edges and pulls its radii in by Inset.
        /// </summary>
        internal const float Overlap = 0.006f;
        internal const float Inset = 0.003f;
        internal const float MinGap = 0.05f;
        internal const float Rim = 0.002f;
        internal const float DefBaseTop = 0.405f;
        internal const float DefCapBot = 0.655f;
        internal const float DefR = 0.153f;
        /// <summary>
        /// OrigY0 to OrigY1 is the source span that MapY stretches onto the fitted glass span.
        /// </summary>
        internal const float OrigY0 = 0.415f;
        internal const float OrigY1 = 0.655f;
        internal const float VesselMinH = 0.35f;
        internal const float VesselMaxH = 0.95f;
        internal const float VesselMinY = -0.2f;
        internal const float VesselMaxY = 1.15f;
        internal const float VesselMaxR = 0.4f;
        internal const float FootSpan = 0.22f;
        internal const float CapSpan = 0.18f;
        internal const float RimInset = 0.01f;
        internal const float RimMaxR = 0.175f;
        internal const float RimMinR = 0.1f;
        internal const float ChamberOverlap = 0.002f;
        internal const float MidRingH = 0.06f;
        internal const float FootZone = 0.10f;
        internal const float FootClear = 0.006f;
        internal const float FootLift = 0.003f;
        internal const float DefFootY = 0.048f;
        internal const float DefFootR = 0.228f;
        internal const float DefBandH = 0.052f;
        internal static bool Fit(float[] ys, float[] rs, out float baseTop, out float capBot, out float rBase, out float rCap) {
            baseTop = DefBaseTop; capBot = DefCapBot; rBase = DefR; rCap = DefR;
            // At least 8 points with matching array lengths are required; otherwise the defaults
            // stand and false is returned.
            if (ys == null || rs == null || ys.Length != rs.Length || ys.Length < 8) return false;
            var cand = new List<float>();
            // Only heights strictly between 0.20 and 0.85 can bound the gap, and at least four of
            // them are needed.
            foreach (var y in ys) if (y > 0.20f && y < 0.85f) cand.Add(y);
            if (cand.Count < 4) return false;
            cand.Sort();
            float gap = 0f; int gi = -1;
            // Finds the widest gap between neighbouring sorted heights; because the comparison is
            // strict, the lowest of several equal gaps wins.
            for (int i = 0; i + 1 < cand.Count; i++) {
                float gp = cand[i + 1] - cand[i];
                if (gp > gap) { gap = gp; gi = i; }
            }
            // A gap under MinGap (0.05) means there is no clear opening.
            if (gi < 0 || gap < MinGap) return false;
            // The gap's lower height becomes baseTop and its upper height capBot. Example: heights
            // up to 0.40 and then from 0.66 give a 0.26 gap, so baseTop is 0.40 and capBot is
            // 0.66.
            baseTop = cand[gi];
            capBot = cand[gi + 1];
            float b = 0f, c = 0f;
            // Takes the largest radius in a Rim-wide band just below baseTop and in another just
            // above capBot; the 1e-5 slack admits the edge point despite float error.
            for (int i = 0; i < ys.Length; i++) {
                if (ys[i] <= baseTop + 1e-5f && ys[i] >= baseTop - Rim) b = Math.Max(b, rs[i]);
                if (ys[i] >= capBot - 1e-5f && ys[i] <= capBot + Rim) c = Math.Max(c, rs[i]);
            }
            // Radii outside 0.10–0.20, including 0 when no point fell in a band, fall back to
            // DefR. In the self-test data the 0.40 point has radius 0.158, which is kept.
            rBase = b > 0.10f && b < 0.20f ? b : DefR;
            rCap = c > 0.10f && c < 0.20f ? c : DefR;
            return true;
        }
        /// <summary>
        /// Returns five interleaved radius, height pairs at the s_t fractions of the span from
        /// baseTop-Overlap to capBot+Overlap. Each radius is blended linearly between the inset
        /// edge radii, plus the s_bulge offset. Example: edges 0.40/0.66 with radii 0.158/0.162
        /// give heights 0.394 to 0.666 and a middle point near r 0.179 at y 0.536.
        /// </summary>
        internal static float[] Glass(float baseTop, float capBot, float rBase, float rCap) {
            float y0 = baseTop - Overlap, y1 = capBot + Overlap;
            float r0 = rBase - Inset, r1 = rCap - Inset;
            float[] o = new float[s_t.Length * 2];
            for (int i = 0; i < s_t.Length; i++) {
                float k = s_t[i];
                o[2 * i] = r0 + (r1 - r0) * k + s_bulge[i];
                o[2 * i + 1] = y0 + (y1 - y0) * k;
            }
            return o;
        }
        /// <summary>
        /// A point counts only inside heights -0.2 to 1.15 and radii 0 to 0.4, both ends inclusive;
        /// Vessel and Chamber ignore every other point.
        /// </summary>
        internal static bool InLamp(float y, float r) {
            return y >= VesselMinY && y <= VesselMaxY && r >= 0f && r <= VesselMaxR;
        }
        internal static bool Vessel(float[] ys, float[] rs, out float y0, out float y1, out float r0, out float r1) {
            y0 = DefBaseTop; y1 = DefCapBot; r0 = DefR; r1 = DefR;
            if (ys == null || rs == null || ys.Length != rs.Length || ys.Length < 8) return false;
            // lo counts accepted points, and the first accepted point seeds the minimum, the
            // maximum and the largest radius.
            var lo = 0; var ymin = 0f; var ymax = 0f; var rmx = 0f;
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                if (lo == 0) { ymin = ymax = ys[i]; rmx = rs[i]; }
                else { if (ys[i] < ymin) ymin = ys[i]; if (ys[i] > ymax) ymax = ys[i]; if (rs[i] > rmx) rmx = rs[i]; }
                lo++;
            }
            // Requires at least 8 in-range points spanning at least 0.25 in height.
            if (lo < 8 || ymax - ymin < 0.25f) return false;
            float b0 = ymin, b1 = ymax;
            float tight = 0f, capR = 0f; float maxR = 0f;
            // maxR is the widest radius within FootSpan (0.22) above the lowest point.
            for (int i = 0; i < ys.Length; i++)
                if (InLamp(ys[i], rs[i]) && ys[i] <= ymin + FootSpan && rs[i] > maxR) maxR = rs[i];
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                // b0 climbs to the highest point near the bottom whose radius is at least 82% of
                // maxR, and tight keeps that radius; if no such point rises above ymin, tight
                // stays 0. b1 takes the lowest point within CapSpan of the top, and capR keeps its
                // radius.
                if (ys[i] <= ymin + FootSpan && rs[i] >= maxR * 0.82f && ys[i] > b0) { b0 = ys[i]; tight = rs[i]; }
                if (ys[i] >= ymax - CapSpan && (capR <= 0f || ys[i] < b1)) { b1 = ys[i]; capR = rs[i]; }
            }
            // A span that is too short first falls back to 0.06 above the bottom and 0.05 below
            // the top. It is then stretched to VesselMinH without passing ymax, and finally capped
            // to VesselMaxH and to the allowed height range.
            if (b1 - b0 < VesselMinH) { b0 = ymin + MidRingH; b1 = ymax - MinGap; }
            if (b1 - b0 < VesselMinH) { b1 = b0 + VesselMinH; if (b1 > ymax) b1 = ymax; }
            if (b1 - b0 > VesselMaxH) b1 = b0 + VesselMaxH;
            if (b1 > VesselMaxY) b1 = VesselMaxY;
            if (b0 < VesselMinY) b0 = VesselMinY;
            if (b1 - b0 < 0.25f) return false;
            y0 = b0; y1 = b1;
            // Each edge radius falls back in steps. The bottom uses the measured radius when it is
            // over 0.08 (capped at 0.22), else 72% of maxR capped at 0.2, else DefR. The top
            // copies the bottom when no usable top radius was measured.
            r0 = tight > 0.08f ? Math.Min(tight, FootSpan) : (maxR > 0.08f ? Math.Min(maxR * 0.72f, 0.200f) : DefR);
            r1 = capR > 0.08f ? Math.Min(capR, FootSpan) : r0;
            // True only when the final span is 0.25 to VesselMaxH tall and ends within the allowed
            // range.
            return y1 - y0 >= 0.25f && y1 - y0 <= VesselMaxH + 1e-4f && y1 <= VesselMaxY;
        }
        /// <summary>
        /// Maps a radius into 0.10–0.165. A radius under RimMinR becomes DefR and one over RimMaxR
        /// is capped; then RimInset is subtracted with a floor of RimMinR. Example: 0.05 becomes
        /// 0.153 then 0.143, and 0.20 becomes 0.175 then 0.165.
        /// </summary>
        private static float ClampRim(float r) {
            if (r < RimMinR) r = DefR;
            if (r > RimMaxR) r = RimMaxR;
            r -= RimInset;
            if (r < RimMinR) r = RimMinR;
            return r;
        }
        /// <summary>
        /// Filters like Vessel and needs the same 8 points over 0.25 in height. It finds the bottom
        /// edge where wide radii end and then fits both edges into the middle of the span.
        /// </summary>
        internal static bool Chamber(float[] ys, float[] rs, out float y0, out float y1, out float r0, out float r1) {
            y0 = DefBaseTop; y1 = DefCapBot; r0 = DefR; r1 = DefR;
            if (ys == null || rs == null || ys.Length != rs.Length || ys.Length < 8) return false;
            int lo = 0;
            float ymin = 0f, ymax = 0f;
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                if (lo == 0) ymin = ymax = ys[i];
                else { if (ys[i] < ymin) ymin = ys[i]; if (ys[i] > ymax) ymax = ys[i]; }
                lo++;
            }
            if (lo < 8 || ymax - ymin < 0.25f) return false;
            float maxR = 0f;
            for (int i = 0; i < ys.Length; i++)
                if (InLamp(ys[i], rs[i]) && ys[i] <= ymin + CapSpan && rs[i] > maxR) maxR = rs[i];
            if (maxR < 0.08f) maxR = FootSpan;
            float yCap = ymax, yCapB = 0f; int nCap = 0, lo2 = 0;
            // The top zone is the upper 0.18 of the span, or 40% of the span when that is smaller.
            // yCap ends at the lowest point in the zone. Radii near the zone floor, or near yCap
            // as it stands at that step, are averaged for the top radius, so the result depends on
            // point order.
            float upper = ymax - Math.Min(CapSpan, VesselMaxR * (ymax - ymin));
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i]) || ys[i] < upper) continue;
                lo2++;
                if (ys[i] < yCap) yCap = ys[i];
                if (ys[i] <= upper + 0.03f || ys[i] <= yCap + 0.02f) { yCapB += rs[i]; nCap++; }
            }
            // Fewer than 3 points in the top zone put yCap 0.05 below the top.
            if (lo2 < 3) yCap = ymax - MinGap;
            float bulge = 0f; int nb = 0; float yRingB = ymin;
            // yRingB becomes the highest point at least 78% of maxR wide that lies 0.2 or more
            // below yCap. If no point lifts it past ymin+0.01, it is set 0.08 above the bottom.
            float r0hi = maxR * 0.78f;
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                if (rs[i] < r0hi || ys[i] >= yCap - 0.2f) continue;
                if (ys[i] > yRingB) yRingB = ys[i];
            }
            if (yRingB <= ymin + RimInset) yRingB = ymin + 0.08f;
            float seg = yRingB + 0.08f;
            // The rim radius averages the narrower points, from 0.1 up to under 78% of maxR, in
            // the band from 0.01 below yRingB to 0.08 above it.
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                if (ys[i] < yRingB - RimInset || ys[i] > seg || rs[i] >= r0hi) continue;
                if (rs[i] < 0.1f) continue;
                bulge += rs[i]; nb++;
            }
            float yRim = yRingB;
            // Without such points the rim radius is 62% of maxR, capped at RimMaxR; without top
            // radii, the top radius copies it.
            float rimBulge = nb > 0 ? bulge / nb : Math.Min(maxR * 0.62f, RimMaxR);
            float rimCap = nCap > 0 ? yCapB / nCap : rimBulge;
            // The span is capped at VesselMaxH and clamped to range. If it is still under 0.25,
            // the bottom moves to 0.10 above ymin and, if needed, the top to at most 0.55 above
            // that and no higher than 0.04 under ymax.
            if (yCap - yRim > VesselMaxH) yCap = yRim + VesselMaxH;
            if (yRim < VesselMinY) yRim = VesselMinY;
            if (yCap > VesselMaxY) yCap = VesselMaxY;
            if (yCap - yRim < 0.25f) {
                yRim = ymin + 0.10f;
                if (yCap - yRim < 0.25f) yCap = Math.Min(ymax - 0.04f, yRim + 0.55f);
            }
            if (yCap - yRim < 0.25f) return false;
            // The final window is centred on the span with a half-height of a quarter of the span,
            // at least 0.12, so it covers the middle half of the span or at least 0.24.
            float cy = (yRim + yCap) * 0.5f;
            float hh = (yCap - yRim) * 0.25f;
            if (hh < 0.12f) hh = 0.12f;
            float ys_ = cy + hh, ya = cy - hh;
            // wTop bounds the search for the last wide point: 0.05 above the window floor, but no
            // higher than 0.34 above ymin or 0.2 under the window top.
            float wTop = Math.Min(ya + MinGap, ymin + 0.34f);
            if (wTop > ys_ - 0.2f) wTop = ys_ - 0.2f;
            float loD = ymin;
            float r0k = maxR * 0.7f;
            for (int i = 0; i < ys.Length; i++) {
                if (!InLamp(ys[i], rs[i])) continue;
                if (rs[i] < r0k || ys[i] > wTop) continue;
                if (ys[i] > loD) loD = ys[i];
            }
            // A wide point above the floor becomes the bottom edge; otherwise the bottom sits
            // 0.016 above the floor, and it is then kept between the floor and CapSpan under the
            // top. Self-test trace: yRingB 0.405 and yCap 0.66 give a window of 0.4125 to 0.6525,
            // wTop 0.34 and loD 0.33, so the bottom is 0.4285 and the height 0.224.
            if (loD > ya + 0.004f) yRim = loD;
            else yRim = ya + 0.016f;
            if (yRim > ys_ - CapSpan) yRim = ys_ - CapSpan;
            if (yRim < ya) yRim = ya;
            yCap = ys_;
            y0 = yRim;
            y1 = yCap;
            r0 = ClampRim(rimBulge);
            r1 = ClampRim(rimCap);
            // True only when the height is between CapSpan and VesselMaxH and both rim radii stay
            // within RimMaxR.
            return y1 - y0 >= CapSpan && y1 - y0 <= VesselMaxH + 1e-4f && r0 <= RimMaxR && r1 <= RimMaxR;
        }
        /// <summary>
        /// Returns eight evenly spaced radius, height pairs from Rim below baseTop to Rim above
        /// capBot, with no inset and a sine bulge peaking at 0.0015 mid-span.
        /// </summary>
        internal static float[] LampGlass(float baseTop, float capBot, float rBase, float rCap) {
            float y0 = baseTop - Rim, y1 = capBot + Rim;
            float r0 = rBase, r1 = rCap;
            int seg = 8;
            float[] o = new float[seg * 2];
            for (int i = 0; i < seg; i++) {
                float k = (float)i / (seg - 1);
                float bulge = 0.0015f * (float)Math.Sin(Math.PI * k);
                o[2 * i] = r0 + (r1 - r0) * k + bulge;
                o[2 * i + 1] = y0 + (y1 - y0) * k;
            }
            return o;
        }
        /// <summary>
        /// Returns five pairs outlining a closed pool. It runs from the axis out to rKal just below
        /// baseTop, up 0.03, in to 72% of rKal at 0.05 above, and back to the axis at 0.055 above.
        /// Example: baseTop 0.4 and rBase 0.158 give a start height of 0.397 and a radius of 0.151,
        /// inside Glass's first radius of 0.155.
        /// </summary>
        internal static float[] Pool(float baseTop, float rBase) {
            float zuto = baseTop - 0.003f;
            float rKal = rBase - Inset - 0.004f;
            return new[] { 0f, zuto, rKal, zuto, rKal, zuto + 0.03f, rKal * 0.72f, zuto + MinGap, 0f, zuto + 0.055f };
        }
        /// <summary>
        /// Linear map that sends OrigY0 to baseTop-Overlap and OrigY1 to capBot+Overlap, the same
        /// ends Glass uses; heights outside the source span are extrapolated. Example: 0.535 with
        /// edges 0.4/0.66 maps to 0.53.
        /// </summary>
        internal static float MapY(float y, float baseTop, float capBot) {
            float t = (y - OrigY0) / (OrigY1 - OrigY0);
            return baseTop - Overlap + t * (capBot + Overlap - (baseTop - Overlap));
        }
        /// <summary>
        /// Places a band of height bandH (DefBandH when bandH is under 0.02) just above the widest
        /// foot; here every point counts, with no InLamp filter.
        /// </summary>
        internal static bool FootBand(float[] ys, float[] rs, float bandH, out float yBottom, out float innerR) {
            yBottom = DefFootY; innerR = DefFootR;
            float hh = bandH < 0.02f ? DefBandH : bandH;
            if (ys == null || rs == null || ys.Length != rs.Length || ys.Length < 8) return false;
            var loA = float.MaxValue; var hiA = float.MinValue; var maxR = 0f;
            for (int i = 0; i < ys.Length; i++) {
                if (ys[i] < loA) loA = ys[i];
                if (ys[i] > hiA) hiA = ys[i];
            }
            if (hiA - loA < 0.2f) return false;
            // maxR is the widest radius within 0.10 of the bottom; a maxR under 0.08 means there
            // is no foot.
            for (int i = 0; i < ys.Length; i++) if (ys[i] <= loA + 0.10f && rs[i] > maxR) maxR = rs[i];
            if (maxR < 0.08f) return false;
            float yTight = loA;
            // yTight is the highest point near the bottom that is at least 92% of maxR wide.
            for (int i = 0; i < ys.Length; i++) if (ys[i] <= loA + 0.10f && rs[i] >= maxR * 0.92f && ys[i] > yTight) yTight = ys[i];
            float narrow = 0f;
            float l0 = yTight + 0.003f, l1 = l0 + hh;
            // narrow is the widest radius over the band's height plus small margins, or 88% of
            // maxR when nothing was found; the inner radius adds Overlap to it. Trace: a foot 0.26
            // wide up to 0.04 under a 0.215 body gives yBottom 0.043 and innerR 0.221.
            for (int i = 0; i < ys.Length; i++)
                if (ys[i] >= yTight + 0.002f && ys[i] <= l1 + 0.008f && rs[i] > narrow) narrow = rs[i];
            if (narrow < 0.08f) narrow = maxR * 0.88f;
            yBottom = l0;
            innerR = narrow + Overlap;
            if (innerR >= maxR - Rim) innerR = Math.Max(narrow + Overlap, maxR * 0.90f);
            // Succeeds when the inner radius exceeds 0.08 and the band lies inside the profile's
            // height.
            return innerR > 0.08f && yBottom >= loA && yBottom + hh < hiA;
        }
        /// <summary>
        /// True when at least one point lies within the band's height (with 0.001 slack) and every
        /// such point has a radius no larger than innerR-0.001. Example: a band from 0.043 to 0.095
        /// with inner radius 0.221 holds only 0.215 points and passes, while a band from 0.005
        /// meets the 0.26 foot and fails.
        /// </summary>
        internal static bool BandClearsBody(float[] ys, float[] rs, float yBottom, float h, float innerR) {
            if (ys == null || rs == null || ys.Length != rs.Length || innerR <= 0f) return false;
            float yTop = yBottom + h;
            int n = 0;
            for (int i = 0; i < ys.Length; i++) {
                if (ys[i] < yBottom - 0.001f || ys[i] > yTop + 0.001f) continue;
                n++;
                if (rs[i] > innerR - 0.001f) return false;
            }
            return n > 0;
        }
        /// <summary>
        /// Builds synthetic profiles and checks each method against known answers; detail reports
        /// the fitted values whether or not the test passes.
        /// </summary>
        internal static bool SelfTest(out string detail) {
            var cy = new List<float>();
            var cr = new List<float>();
            // Wall points up to 0.40 and top points from 0.66, so Fit must find baseTop 0.40,
            // capBot 0.66 and rBase 0.158.
            for (int i = 0; i <= 40; i++) { cy.Add(VesselMaxR * i / 40f); cr.Add(i == 40 ? 0.158f : CapSpan); }
            for (int i = 0; i <= 10; i++) { cy.Add(0.66f + MidRingH * i / 10f); cr.Add(i == 0 ? 0.162f : 0.12f); }
            bool ok = Fit(cy.ToArray(), cr.ToArray(), out var by, out var bc, out var br, out var bd);
            var g = Glass(by, bc, br, bd);
            var p = Pool(by, br);
            bool inGlass = g[1] < by - Inset && g[g.Length - 1] > bc + Inset;
            bool rimIsLip = g[0] < br && g[g.Length - 2] < bd && g[0] > br - RimInset;
            bool waterIsPool = p[1] < by && p[1] > by - RimInset && p[2] < g[0];
            bool mapped = Math.Abs(MapY(OrigY0, by, bc) - g[1]) < 1e-4f
                && Math.Abs(MapY(OrigY1, by, bc) - g[g.Length - 1]) < 1e-4f;
            var vy = new List<float>(); var vr = new List<float>();
            // A foot 0.26 wide up to 0.04, a 0.215 body up to 0.40, a narrowing step up to 0.42,
            // then top points from 0.66 to 0.82.
            for (int i = 0; i <= 6; i++) { vy.Add(0.04f * i / 6f); vr.Add(0.260f); }
            for (int i = 1; i <= 20; i++) { vy.Add(MinGap + VesselMinH * i / 20f); vr.Add(0.215f); }
            for (int i = 0; i <= 4; i++) { vy.Add(VesselMaxR + 0.02f * i / 4f); vr.Add(FootSpan - MidRingH * i / 4f); }
            for (int i = 0; i <= 8; i++) { vy.Add(0.66f + 0.16f * i / 8f); vr.Add(i == 0 ? 0.16f : CapSpan); }
            bool bok = FootBand(vy.ToArray(), vr.ToArray(), DefBandH, out var bby, out var bbr);
            bool bok2 = BandClearsBody(vy.ToArray(), vr.ToArray(), bby, DefBandH, bbr);
            bool bok3 = !BandClearsBody(vy.ToArray(), vr.ToArray(), 0.005f, DefBandH, 0.241f);
            bool bok4 = bby >= 0.04f && bbr < 0.26f && bbr > 0.215f;
            bool cok = Chamber(vy.ToArray(), vr.ToArray(), out var cy0, out var cy1, out var crim, out var cc2)
                && cy1 - cy0 >= 0.2f && cy1 - cy0 <= 0.55f && cy0 >= 0.2f && cy0 <= 0.55f
                && cy1 >= 0.5f && cy1 <= VesselMaxY && crim <= RimMaxR && cc2 <= RimMaxR;
            // Adds points outside the InLamp range, which Chamber must ignore.
            var ch = new List<float>(vy);
            var cr2 = new List<float>(vr);
            ch.Add(17.04f);
            cr2.Add(FootSpan);
            ch.Add(-8f);
            cr2.Add(3f);
            bool ch2 = Chamber(ch.ToArray(), cr2.ToArray(), out var cs, out var ce, out var crim2, out _)
                && ce - cs <= VesselMaxH && ce <= VesselMaxY && cs >= VesselMinY && crim2 <= RimMaxR;
            var fl = new List<float>(vy); var fr = new List<float>(vr);
            // Adds a flat 0.17 ledge at 0.58–0.62; Chamber must still return a valid window.
            for (int i = 0; i <= 4; i++) { fl.Add(0.58f + 0.04f * i / 4f); fr.Add(0.17f); }
            bool fo = Chamber(fl.ToArray(), fr.ToArray(), out var fo0, out var fo1, out var foR, out _)
                && fo1 - fo0 >= CapSpan && fo0 <= 0.55f && fo1 >= 0.5f && foR <= RimMaxR;
            // Null input must fail and leave the defaults in place.
            bool badFoot = !FootBand(null, null, DefBandH, out var fy, out var fin)
                && Math.Abs(fy - DefFootY) < 1e-5f && Math.Abs(fin - DefFootR) < 1e-5f;
            detail = $"podstawa {by:0.000}, nasadka {bc:0.000}, szkło {g[1]:0.000}…{g[g.Length - 1]:0.000}, kałuża od {p[1]:0.000}, opaska y {bby:0.000} r {bbr:0.000}";
            return ok && Math.Abs(by - VesselMaxR) < 1e-4f && Math.Abs(bc - 0.66f) < 1e-4f && Math.Abs(br - 0.158f) < 1e-4f
                && inGlass && rimIsLip && waterIsPool && mapped && bok && bok2 && bok3 && bok4 && badFoot && cok && ch2 && fo;
        }
        /// <summary>
        /// Fractions and radial offsets for Glass's five points. Both arrays must keep the same
        /// length, and the zero offsets at the ends make the glass finish exactly at the inset edge
        /// radii.
        /// </summary>
        private static readonly float[] s_t = { 0f, 0.233f, 0.521f, 0.813f, 1f };
        private static readonly float[] s_bulge = { 0f, 0.018f, 0.022f, 0.016f, 0f };
    }
}
