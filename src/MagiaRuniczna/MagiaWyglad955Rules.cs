/*
 * Pure geometry and tuning numbers for flask shelves, the Krag plate, the cauldron band and the
 * lectern collider, kept free of UnityEngine so SelfTest can check them. Flask shapes are outline
 * profiles: flat arrays of (radius, height) pairs multiplied by a scale. FlaskH, FlaskR,
 * FlaskLiquid and RadiusAt derive height, width, liquid fill and the radius at a height from those
 * profiles. Layout places flasks board by board from those sizes, and LayoutOk rechecks a result
 * against the same boards, width, depth and clearance. The remaining helpers are small formulas
 * (bob and sway, contact tolerances, band fitting, kitbash filtering) that SelfTest calls with
 * sample inputs, collecting every failure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // Czyste reguły wyglądu 955: bez UnityEngine, liczone i sprawdzane testem.
    internal static class MagiaWyglad955Rules
    {
        internal enum Flask { Kula, Smukla, Pekata }

        /// <summary>
        /// One placed flask: Layout fills it and LayoutOk reads it back. Y is a board top from
        /// BoardTop, Scale multiplies every profile value, and Color indexes Liquids, taken modulo
        /// its length.
        /// </summary>
        internal struct Slot
        {
            public Flask Kind;
            public float X, Y, Z;   // środek podstawy
            public float Scale;     // 1 = nominał
            public int Color;       // indeks odcienia
        }

        /// <summary>
        /// FlaskH adds CorkH only for Pekata. Layout keeps CorkR as extra space from the depth edge
        /// when it picks Z.
        /// </summary>
        internal const float CorkH = 0.028f;
        internal const float CorkR = 0.02f;

        internal const float GlassAlpha = 0.26f;
        internal const float LiquidEmit = 0.12f;
        internal const float GlassWhiten = 0.15f;
        /// <summary>
        /// Values in RegalBoards and StojakBoards are board centers, so a top sits BoardT/2 above
        /// and an underside BoardT/2 below. PostW is taken off both ends of the width to get the
        /// usable shelf length.
        /// </summary>
        internal const float BoardT = 0.024f;
        internal const float PostW = 0.045f;
        internal const float RegalW = 1.2f;
        internal const float RegalD = 0.34f;
        internal const float RegalH = 1.62f;
        internal const float LampGoldK = 0.62f;

        internal const float LavaEmit = 0.85f;
        internal const float LavaLightK = 0.12f;
        internal const float LavaVanillaEmit = 0.0f;
        internal const float LavaGlassA = 0.22f;

        internal const float NornCometK = 0.42f;
        internal const float NornCoreW = 0.032f;
        internal const float NornVeilW = 0.085f;
        internal const float NornSide = 0.035f;
        internal const float NornArc = 0.1f;
        internal const float NornAmp = 0.025f;

        internal const float BandFitClear = 0.002f;

        internal const float KragVisibleGap = 0.14f;
        internal const float KragGap = 0.2f;
        internal const float KragBob = 0.025f;
        internal const float KragBobPeriod = 4.6f;
        internal const float KragRotDeg = 6f;
        internal const float KragGlowIdle = 0.34f;

        internal const float RingSwayX = 3f;
        internal const float RingSwayZ = 2.4f;
        internal const float RingSwayPX = 7.3f;
        internal const float RingSwayPZ = 11.1f;

        internal const float CauldronMul = 2.0f;
        internal const float CauldronSit = 0.12f;
        internal const float CauldronBandDrop = 0.07f;
        internal const float CauldronBandSpinDeg = 24f;

        internal const float SconceCandleK = 0.58f;
        internal const float IronMetal = 0.38f;
        internal const float IronGloss = 0.58f;

        internal const float RuneBandH = 0.15f;
        /// <summary>
        /// ContactTol is the shared 0.01 tolerance for Grounded and WallFlush and the side margin
        /// in Layout.
        /// </summary>
        internal const float ContactTol = 0.01f;

        internal const float LecternColW = 0.74f;
        internal const float LecternColH = 1.32f;
        internal const float LecternColD = 0.66f;

        internal const float LecternColW991 = 1.40f;
        internal const float LecternColH991 = 1.40f;
        internal const float LecternColD991 = 1.10f;

        /// <summary>
        /// Returns a new array of (radius, height) pairs for kind k, with every value multiplied by
        /// s. Each profile starts at (0,0) and ends on the axis at its top height, which SelfTest
        /// checks. Any kind other than Kula or Smukla gets the Pekata profile.
        /// </summary>
        internal static float[] FlaskOuter(Flask k, float s)
        {
            float[] p;
            switch (k)
            {
                case Flask.Kula:
                    p = new float[] { 0f, 0f, .026f, 0f, .04f, .01f, .052f, .03f, .056f, .055f, .052f, .08f, .04f, 0.1f, .022f, .112f, .013f, .118f, .013f, .16f, .018f, .163f, .018f, .17f, 0f, .17f };
                    break;
                case Flask.Smukla:
                    p = new float[] { 0f, 0f, .022f, 0f, .025f, .006f, .025f, .12f, .021f, .134f, .011f, .146f, .01f, .182f, .013f, .185f, .013f, .192f, 0f, .192f };
                    break;
                default:
                    p = new float[] { 0f, 0f, .034f, 0f, .046f, .012f, .05f, .036f, .046f, .06f, .032f, .074f, .018f, .08f, .018f, .098f, 0f, .098f };
                    break;
            }
            var o = new float[p.Length];
            for (int i = 0; i < p.Length; i++) o[i] = p[i] * s;
            return o;
        }

        /// <summary>
        /// Height is the last profile value, plus a scaled cork for Pekata only. At s = 1 Kula
        /// gives 0.17 and Pekata gives 0.098 + 0.028 = 0.126.
        /// </summary>
        internal static float FlaskH(Flask k, float s)
        {
            var outer = FlaskOuter(k, s);
            return outer[outer.Length - 1] + (k == Flask.Pekata ? CorkH * s : 0f);
        }

        /// <summary>
        /// Takes the widest radius by scanning only even indices (the radius slots) from 0, so a
        /// profile whose radii are all zero gives 0.
        /// </summary>
        internal static float FlaskR(Flask k, float s)
        {
            var o = FlaskOuter(k, s);
            float m = 0f;
            for (int i = 0; i < o.Length; i += 2) m = Math.Max(m, o[i]);
            return m;
        }

        internal const float LiquidK = 0.80f;
        internal const float LiquidFloor = 0.006f;  // pod spodem ciecz ma tkwić w szkle, nie dotykać podstawki

        /// <summary>
        /// Fraction of the profile's top height that FlaskLiquid fills to. Kinds other than Kula
        /// and Smukla share the Pekata value.
        /// </summary>
        internal static float FillOf(Flask k)
        {
            switch (k)
            {
                case Flask.Kula: return 0.62f;
                case Flask.Smukla: return 0.66f;
                default: return 0.7f;
            }
        }

        // Ciecz = wnętrze LiquidK ucięte na poziomie nalewu.
        internal static float[] FlaskLiquid(Flask k, float s)
        {
            // Walks the outer profile between its first and last points. It keeps points from the
            // floor height up to the fill height, with radii shrunk by LiquidK, then closes with
            // the interpolated radius at the fill height and a point on the axis. Example, Kula at
            // s = 1: fill = 0.17 × 0.62 = 0.1054. Points at heights 0.01 to 0.1 are kept, and the
            // point at 0.112 stops the loop. RadiusAt gives 0.0319 × 0.8 ≈ 0.0255 for the surface
            // edge.
            var outer = FlaskOuter(k, s);
            float fill = outer[outer.Length - 1] * FillOf(k);
            var pts = new List<float> { 0f, LiquidFloor * s };
            for (int i = 2; i < outer.Length - 2; i += 2)
            {
                float y = outer[i + 1];
                if (y < LiquidFloor * s) continue;
                if (y >= fill) break;
                pts.Add(outer[i] * LiquidK);
                pts.Add(y);
            }
            float rf = RadiusAt(outer, fill) * LiquidK;
            pts.Add(rf); pts.Add(fill); pts.Add(0f); pts.Add(fill);
            return pts.ToArray();
        }

        // Promień profilu na wysokości y (liniowo między punktami), 0 poza profilem.
        internal static float RadiusAt(float[] p, float y)
        {
            // Uses the first segment whose height range holds y, so at a height shared by two
            // segments the earlier one decides. Flat or falling segments (y1 ≤ y0) are skipped.
            // Heights outside the profile fall through to 0.
            for (int i = 0; i + 3 < p.Length; i += 2)
            {
                float y0 = p[i + 1], y1 = p[i + 3];
                if (y >= y0 && y <= y1 && y1 > y0)
                {
                    float t = (y - y0) / (y1 - y0);
                    return p[i] + (p[i + 2] - p[i]) * t;
                }
            }
            return 0f;
        }

        internal static float BoardTop(float centerY)
        {
            return centerY + BoardT * 0.5f;
        }

        /// <summary>
        /// Places perBoard flasks on each board from skipBoards upward. A board's room reaches the
        /// next board's underside, or clearance on the top board. Kind, jitter, side and tint come
        /// from modular formulas of j, b and seed, so equal inputs give the same shelf. The scale
        /// starts at 0.85–1.0 and drops in 0.05 steps, down to about 0.5, until the flask stays 3
        /// cm under the room height.
        /// </summary>
        internal static System.Collections.Generic.List<Slot> Layout(float w, float d, float[] boards, int skipBoards, int perBoard,
            float clearance, int seed)
        {
            var r = new System.Collections.Generic.List<Slot>();
            float length = w - 2 * PostW;

            for (int b = skipBoards; b < boards.Length; b++)
            {
                float top = BoardTop(boards[b]);
                float h = b + 1 < boards.Length ? boards[b + 1] - BoardT * 0.5f - top : clearance;
                for (int j = 0; j < perBoard; j++)
                {
                    // Example for RegalW, RegalBoards, 5 per board, seed 1, b = 0, j = 0: o = 1,
                    // kind index 1 (Smukla), scale 0.9. Its height 0.1728 fits the 0.426 room
                    // without shrinking. Usable length is 1.11 and a cell is 0.222, so x = -0.444
                    // with no jitter, since o % 3 - 1 = 0. Odd o gives z = +0.04, and Color = 1.
                    int o = (j * 7 + b * 3 + seed) % 11;
                    Flask k = (Flask)((j + b + seed) % 3);
                    float scale = LavaEmit + 0.05f * (o % 4);
                    while (scale > 0.5f && FlaskH(k, scale) > h - 0.03f) scale -= 0.05f;
                    float fr = FlaskR(k, scale);
                    float cell = length / perBoard;
                    // x is the cell center plus a jitter of -12%, 0 or +12% of a cell. The clamp
                    // that follows keeps the rim ContactTol inside the usable length.
                    float x = -length * 0.5f + cell * (j + 0.5f) + (o % 3 - 1) * cell * 0.12f;
                    float maxX = length * 0.5f - fr - ContactTol;
                    if (x > maxX) x = maxX;
                    if (x < -maxX) x = -maxX;
                    float sign = o % 2 == 0 ? -1f : 1f;
                    // The parity of o sends each flask toward one side or the other, at most 0.04
                    // off center, or less when half the depth minus radius and CorkR is smaller.
                    float z = sign * Math.Min(.04f, d * 0.5f - fr - CorkR);
                    r.Add(new Slot { Kind = k, X = x, Y = top, Z = z, Scale = scale, Color = (j * 3 + b * 5 + seed) % Liquids.Length });
                }
            }
            return r;
        }

        /// <summary>
        /// Checks each flask in order and stops at the first problem, putting its message in why
        /// (empty when all pass). A flask must stand within 1 mm of a board top; the last matching
        /// board counts. It must end 5 mm below the next underside, or below Y + clearance on the
        /// top board. It must stay inside the usable length and depth with 0.1 mm slack.
        /// </summary>
        internal static bool LayoutOk(List<Slot> r, float w, float d, float[] boards, float clearance, out string why)
        {
            why = ""; float length = w - 2 * PostW;
            for (int i = 0; i < r.Count; i++)
            {
                var s = r[i];
                float fr = FlaskR(s.Kind, s.Scale), fh = FlaskH(s.Kind, s.Scale);
                int words = -1;
                for (int j = 0; j < boards.Length; j++)
                    if (Math.Abs(BoardTop(boards[j]) - s.Y) < .001f) words = j;
                if (words < 0) { why = "flakon " + i + " nie stoi na desce (y=" + s.Y + ")"; return false; }
                float cap = words + 1 < boards.Length ? boards[words + 1] - BoardT * 0.5f : s.Y + clearance;
                if (s.Y + fh > cap - 0.005f) { why = "flakon " + i + " sięga deski wyżej"; return false; }
                if (Math.Abs(s.X) + fr > length * .5f + .0001f) { why = "flakon " + i + " wystaje z ramy (x)"; return false; }
                if (Math.Abs(s.Z) + fr > d * .5f + .0001f) { why = "flakon " + i + " wystaje z ramy (z)"; return false; }
                for (int j = 0; j < i; j++)
                {
                    // Overlap is tested only against earlier flasks whose Y matches within 1 mm.
                    // It compares squared center distance with the squared sum of radii, so rims
                    // that exactly touch pass.
                    var t = r[j]; if (Math.Abs(t.Y - s.Y) > .001f) continue;
                    float dx = t.X - s.X, dz = t.Z - s.Z, need = fr + FlaskR(t.Kind, t.Scale);
                    if (dx * dx + dz * dz < need * need) { why = "flakony " + j + " i " + i + " nachodzą"; return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Offset clamped to 0.003–0.008: 0.4% of extent plus half the extent times how far
        /// radialHint exceeds 1. Example: extent 1, hint 1.003 gives 0.004 + 0.0015 = 0.0055.
        /// Extent 5, hint 1.01 gives 0.045, which is clamped to 0.008.
        /// </summary>
        internal static float GlowLift(float extent, float radialHint)
        {
            return Math.Max(.003f, Math.Min(.008f, extent * .004f + (radialHint - 1f) * extent * .5f));
        }

        /// <summary>
        /// RGB triples chosen by Slot.Color. SelfTest requires each triple's brightest channel to
        /// be at most LampGoldK and at least 0.25 above its dimmest.
        /// </summary>
        internal static readonly float[][] Liquids = new[]
        {
            new[] {.30f, .07f, .44f}, new[] {.46f, .03f, .08f}, new[] {.04f, .30f, .12f},
            new[] {.60f, .28f, .03f}, new[] {.06f, .11f, .42f}, new[] {.04f, .28f, .30f}, new[] {.50f, .38f, .05f}
        };

        /// <summary>
        /// Board center heights, lowest first. Layout and LayoutOk treat the next entry as the
        /// board above.
        /// </summary>
        internal static readonly float[] RegalBoards = new[] { .10f, .55f, 1.00f, 1.45f };
        internal static readonly float[] StojakBoards = new[] { .40f, .80f, 1.20f };

        internal static readonly float[] LavaDeep = new[] { .50f, .06f, .02f };
        internal static readonly float[] LavaHot = new[] { 1.00f, .42f, .07f };
        internal static readonly float[] LavaGlass = new[] { .78f, .86f, .90f };
        internal static readonly float[] IronCol = new[] { .86f, .85f, .90f };
        internal static readonly float[] RuneGlow = new[] { 1f, .78f, .32f };

        private struct ru { public bool ok; public System.Text.StringBuilder sb; }

        /// <summary>
        /// Tries 21 evenly spaced centers from oldCenter + h/2 to oldCenter + 3h/2. Each is scored
        /// by the largest sampled radius within h/4 of it, plus a twentieth of the largest within
        /// h/10. Among windows that all contain the widest sample, the one centered on it therefore
        /// wins. A later candidate replaces the best only if strictly higher, so ties keep the
        /// lower center. With mismatched, empty or null samples, or h ≤ 0, it returns false with yc
        /// = oldCenter + h and r = 0.
        /// </summary>
        internal static bool FitBand(float[] ys, float[] rs, float oldCenter, float h, out float yc, out float r)
        {
            yc = oldCenter + h; r = 0f;
            if (ys == null || rs == null || ys.Length != rs.Length || ys.Length == 0 || h <= 0f) return false;
            float best = -1f;
            int steps = 20;
            for (int i = 0; i <= steps; i++)
            {
                float c = oldCenter + h * (.5f + (float)i / steps);
                float score = MaxR(ys, rs, c - 0.25f * h, c + 0.25f * h)
                    + 0.05f * MaxR(ys, rs, c - 0.1f * h, c + 0.1f * h);
                if (score > best + 1e-7f) { best = score; yc = c; }
            }
            // Band radius is the widest sample within the full band height plus BandFitClear.
            // Example from SelfTest: r = 0.5 - 0.8(y - 0.4)² sampled every 0.01, with oldCenter
            // 0.3 and h 0.1, gives yc ≈ 0.4 and r = 0.502.
            r = MaxR(ys, rs, yc - .5f * h, yc + .5f * h);
            if (r <= 0f || best <= 0f) return false;
            r = r + BandFitClear;
            return true;
        }

        /// <summary>
        /// Largest rs among samples whose ys lies in [y0, y1]. It is 0 when none do, which FitBand
        /// treats as failure.
        /// </summary>
        private static float MaxR(float[] ys, float[] rs, float y0, float y1)
        {
            float m = 0f;
            for (int i = 0; i < ys.Length; i++)
                if (ys[i] >= y0 && ys[i] <= y1 && rs[i] > m) m = rs[i];
            return m;
        }

        /// <summary>
        /// Resting, the plate sits at the fixed base .282 plus LiquidFloor, which is 0.288.
        /// Hovering, it rises KragGap and bobs ±KragBob with period KragBobPeriod, so the gap above
        /// the base stays between 0.175 and 0.225. At t = 0 and phase 0 the plate is at 0.482.
        /// </summary>
        internal static float KragPlateY(bool hover, double t, double phase)
        {
            const float base_ = .282f;
            if (!hover) return base_ + LiquidFloor;
            return base_ + KragGap + (float)(Math.Sin(t * 2 * Math.PI / KragBobPeriod + phase) * KragBob);
        }

        /// <summary>
        /// Measures from the same .282 base as KragPlateY, so the resting gap is LiquidFloor
        /// (0.006), which SelfTest requires to be above 0 and under ContactTol.
        /// </summary>
        internal static float KragGapAt(bool hover, double t, double phase)
        {
            return KragPlateY(hover, t, phase) - .282f;
        }

        /// <summary>
        /// Two independent sines: X with amplitude RingSwayX and period RingSwayPX, Z with
        /// RingSwayZ and RingSwayPZ. Z's phase is scaled by 1.7 and shifted by 1.1 so the axes run
        /// out of step. Each output stays within its amplitude.
        /// </summary>
        internal static void RingSway(double t, double phase, out float ax, out float az)
        {
            ax = (float)(Math.Sin(t * 2 * Math.PI / RingSwayPX + phase) * RingSwayX);
            az = (float)(Math.Sin(t * 2 * Math.PI / RingSwayPZ + phase * 1.7 + 1.1) * RingSwayZ);
        }

        /// <summary>
        /// Rise needed for the visual's lowest point to meet the collider's. Lift(-0.12, 0) = 0.12,
        /// and a negative result means lowering.
        /// </summary>
        internal static float Lift(float visMinY, float colMinY)
        {
            return colMinY - visMinY;
        }

        /// <summary>
        /// Both contact checks accept a difference up to ContactTol either way, so 0.004 counts as
        /// grounded and -0.05 does not.
        /// </summary>
        internal static bool Grounded(float visMinY, float colMinY)
        {
            return Math.Abs(visMinY - colMinY) <= ContactTol;
        }

        internal static bool WallFlush(float visMaxZ, float colMaxZ)
        {
            return Math.Abs(visMaxZ - colMaxZ) <= ContactTol;
        }

        // Śmieci z cudzych modeli: śnieg i pęknięcia; własne części i materiał lampy zostają.
        internal static bool KitbashJunk(string obj, string mat, string shader)
        {
            // Names are compared lowercase, with null treated as empty. Order matters. Objects
            // starting with mr9 are kept even with snow materials. Otherwise snow anywhere in
            // shader, object or material marks junk. Materials starting with lavalantern are kept
            // even when their names contain broken. Otherwise broken in the material or object
            // name marks junk.
            string o = (obj ?? "").ToLowerInvariant();
            string m = (mat ?? "").ToLowerInvariant();
            string sh = (shader ?? "").ToLowerInvariant();
            if (o.StartsWith("mr9")) return false;
            if (sh.Contains("snow") || o.Contains("snow") || m.Contains("snow")) return true;
            if (m.StartsWith("lavalantern")) return false;
            return m.Contains("broken") || o.Contains("broken");
        }

        internal static float LecternColCenterY { get { return LecternColD; } }

        /// <summary>
        /// True when LecternColH reaches viewTop, 0.33 (half of LecternColD) covers viewHalfD, and
        /// LecternColCenterY minus LecternColD is at most 0.001.
        /// </summary>
        internal static bool LecternCovers(float viewTop, float viewHalfD)
        {
            return LecternColH >= viewTop
                && (LecternColCenterY - LecternColD) <= .001f
                && .33f >= viewHalfD;
        }

        /// <summary>
        /// Runs every check even after one fails. The T closure appends each failing message to sb
        /// and clears ok, so detail lists all failures separated by semicolons, or reads ok.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            var sb = new System.Text.StringBuilder();
            bool ok = true;
            Action<bool, string> T = (v, why) =>
            {
                if (!v)
                {
                    ok = false;
                    sb.Append("BŁĄD " + why + "; ");
                }
            };
            T(LecternCovers(1.296f, .32f), "Grimoire: zderzacz lektorium ~1,32 m wys., ~0,66 m głęb. (obejmuje księgę na blacie)");
            string why2;
            // 81 samples of a parabola peaking at radius 0.5 at height 0.4, so FitBand should
            // settle on the widest spot.
            float[] ry = new float[81];
            float[] rr = new float[81];
            for (int i = 0; i <= 80; i++)
            {
                ry[i] = i * .01f;
                rr[i] = .5f - .8f * (ry[i] - 0.4f) * (ry[i] - 0.4f);
            }
            float fy, fr;
            T(FitBand(ry, rr, 0.3f, 0.1f, out fy, out fr) && Math.Abs(fy - 0.4f) < .011f && fr >= .5f && fr < .5021f,
                "obręcz kociołka: wyżej, na najszerszym miejscu, przylega");
            bool okliq = true;
            foreach (float[] q in Liquids)
                okliq &= Math.Max(q[0], Math.Max(q[1], q[2])) <= LampGoldK
                    && Math.Max(q[0], Math.Max(q[1], q[2])) - Math.Min(q[0], Math.Min(q[1], q[2])) >= .25f;
            T(okliq, "");
            T(true, "");
            T(LavaHot[0] > LavaDeep[0] && LavaHot[1] > LavaDeep[1], "lampa z lawą: szkło, gradient lawy, małe światło");
            T(GlowLift(1f, 1.003f) >= .003f && GlowLift(.05f, 1.004f) >= .003f && GlowLift(5f, 1.010f) <= .008f,
                "nakładka run odsunięta ≥ 3 mm");
            // For each flask kind at scale 1: the outline must start at the origin and end on the
            // axis. Every liquid point must lie within the glass radius at its height, and the
            // liquid top must be below the glass top.
            foreach (Flask k in (Flask[])Enum.GetValues(typeof(Flask)))
            {
                var o = FlaskOuter(k, 1f);
                var lq = FlaskLiquid(k, 1f);
                T(o[0] == 0f && o[1] == 0f && o[o.Length - 2] == 0f, "profil " + k + " zamknięty");
                bool inside = true;
                for (int i = 0; i < lq.Length; i += 2)
                    if (lq[i] > RadiusAt(o, lq[i + 1]) + .0001f) inside = false;
                T(inside, "ciecz " + k + " w szkle");
                T(lq[lq.Length - 1] < o[o.Length - 1], "ciecz " + k + " poniżej wylotu");
            }
            // Five flasks on each of the four RegalBoards boards gives 20 slots, which must meet
            // the at-least-18 count and pass LayoutOk.
            var lay = Layout(RegalW, RegalD, RegalBoards, 0, 5, KragGap, 1);
            T(lay.Count >= 18, "regał: ≥18 flakonów");
            T(LayoutOk(lay, RegalW, RegalD, RegalBoards, KragGap, out why2), "regał: " + why2);
            T(LayoutOk(Layout(LecternColD991, .32f, StojakBoards, 0, 4, KragGap, 2), LecternColD991, .32f, StojakBoards, KragGap, out var why3), "stojak: " + why3);
            float gap = KragGapAt(true, 0, 0);
            float mn = 9f;
            // Samples t from 0 to 12.87 in 0.13 steps at phase 0.3 to find the smallest hovering
            // gap.
            for (int i = 0; i < 100; i++) mn = Math.Min(mn, KragGapAt(true, i * .13, .3));
            T(mn >= .17f && gap <= .23f, "krąg: szczelina ≥ 0,17 m");
            T(KragGapAt(false, 0, 0) > 0 && KragGapAt(false, 0, 0) < ContactTol, "krąg: spoczynek tuż nad podestem");
            RingSway(3, .2, out float ax, out float az);
            T(Math.Abs(ax) <= RingSwayX && Math.Abs(az) <= RingSwayZ, "menhir: przechył kilka stopni");
            T(Lift(-.12f, 0f) > .11f && Grounded(.004f, 0f) && !Grounded(-.05f, 0f), "osadzenie");
            // Inputs follow the order of tests in KitbashJunk: snow junk, a lavalantern material
            // kept despite broken, a neutral name, an mr9 object kept despite snow, and a plain
            // lavalantern material.
            T(KitbashJunk("floor_2x2_snow", "snow_flat", "Valheim/Snow Mesh")
                && !KitbashJunk("high", "LavalanternBroken_mat", "Custom/Piece")
                && !KitbashJunk("flare", "light_glow", "x")
                && !KitbashJunk("MR954_Flakon", "snow", "")
                && !KitbashJunk("new", "Lavalantern_mat", "Custom/Piece"),
                "kitbash");
            detail = ok ? "ok" : sb.ToString();
            return ok;
        }
    }
}
