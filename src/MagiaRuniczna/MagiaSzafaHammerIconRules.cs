/*
 * Builds small box-made 3D models of a wardrobe grid, a collector and two torches, renders them to
 * RGBA byte icons through MagiaAltarIcon, and measures those icons. IconsDistinct compares two
 * icons pixel by pixel, and OpaqueWidthFrac measures how wide the visible part of an icon is.
 * SelfTest ties these together: it renders each model at Side pixels, runs MagiaIconRules.Check on
 * the results, and requires the wardrobe sizes and the collector to differ from one another. It
 * also requires the thin torch to fall below TorchMinOpaqueWidthFrac and the thick torch to reach
 * it.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaSzafaHammerIconRules
    {
        /// <summary>
        /// RGB triples in the 0..1 range, passed to Mesh3.Box as each box's colour.
        /// </summary>
        static readonly float[] Wood = new float[] { 0.42f, 0.30f, 0.18f }, Stone = new float[] { 0.48f, 0.47f, 0.52f },
            Niche = new float[] { 0.28f, 0.20f, 0.12f }, TorchWood = new float[] { 0.35f, 0.22f, 0.12f },
            TorchFire = new float[] { 0.95f, 0.55f, 0.12f };
        /// <summary>
        /// Icon edge length in pixels used by Render and SelfTest; a 128 by 128 RGBA icon is 65536
        /// bytes.
        /// </summary>
        internal const int Side = 128;
        /// <summary>
        /// Smallest share of the icon width that opaque pixels must span; SelfTest also passes it
        /// as the minimum fill for the wardrobe checks.
        /// </summary>
        internal const float TorchMinOpaqueWidthFrac = 0.25f;
        /// <summary>
        /// Model-space sizes: Cell is one cell's edge, TileGap is added between neighbouring cells,
        /// and the Collector values size the collector body.
        /// </summary>
        internal const float Depth = 0.42f, Cell = 0.45f, TileGap = 0.033f, CollectorW = 0.5f, CollectorD = 0.5f,
            CollectorH = 1.55f;

        /// <summary>
        /// Width of a grid that is cols wide, counting one gap between each neighbouring pair: 4
        /// columns give 4*0.45 + 3*0.033 = 1.899, 1 column gives 0.45, and 0 gives 0.
        /// </summary>
        internal static float ModuleW(int cols) { return cols * Cell + (cols > 1 ? (cols - 1) * TileGap : 0f); }
        internal static float ModuleH(int rows) { return rows * Cell + (rows > 1 ? (rows - 1) * TileGap : 0f); }
        /// <summary>
        /// True only when both flags are true; SelfTest checks this against the (true,true),
        /// (false,true) and (true,false) cases.
        /// </summary>
        internal static bool AssignOrderOk(bool modelReady, bool iconAssignedAfterModel) { return modelReady && iconAssignedAfterModel; }

        internal static MagiaAltarIcon.Mesh3 BuildWardrobe(int cols, int rows)
        {
            var m = new MagiaAltarIcon.Mesh3();
            float W = ModuleW(cols), H = ModuleH(rows);
            // The back panel is centred at z = -0.21 + 0.018 = -0.192 with 0.036 thickness, so its
            // rear face lies at -Depth/2.
            var back = new MagiaAltarIcon.V3(0f, H * 0.5f, -Depth * 0.5f + 0.018f);
            m.Box(back, new MagiaAltarIcon.V3(W + 0.020f, H + 0.020f, 0.036f), Wood, 0f);
            // Side panels sit 0.012 outside each edge and are 0.01 deeper than Depth; top and
            // bottom are 0.04 wider than W so they cover the side panels.
            m.Box(new MagiaAltarIcon.V3(-W * 0.5f - 0.012f, H * 0.5f, 0f), new MagiaAltarIcon.V3(0.028f, H + 0.02f, Depth + 0.01f), Wood, 0f);
            m.Box(new MagiaAltarIcon.V3(W * 0.5f + 0.012f, H * 0.5f, 0f), new MagiaAltarIcon.V3(0.028f, H + 0.02f, Depth + 0.01f), Wood, 0f);
            m.Box(new MagiaAltarIcon.V3(0f, H + 0.012f, 0f), new MagiaAltarIcon.V3(W + 0.040f, 0.028f, Depth + 0.01f), Wood, 0f);
            m.Box(new MagiaAltarIcon.V3(0f, -0.012f, 0f), new MagiaAltarIcon.V3(W + 0.040f, 0.028f, Depth + 0.01f), Wood, 0f);
            float cellStep = Cell;
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    // Niche centres advance by Cell alone and are counted from the left edge at
                    // -W/2; for cols=4, column 0 sits at 0.225 - 0.9495 = -0.7245. Rows start at
                    // y=0, so row 0 is centred at 0.225.
                    float cx = (col + 0.5f) * cellStep - W * 0.5f;
                    float cy = (row + 0.5f) * cellStep;
                    // Each niche is 90% of Cell square and 85% of Depth deep, so it stays inside
                    // the frame's depth.
                    m.Box(new MagiaAltarIcon.V3(cx, cy, 0f), new MagiaAltarIcon.V3(cellStep * 0.90f, cellStep * 0.90f, Depth * 0.85f), Niche, 0f);
                }
            return m;
        }

        /// <summary>
        /// Wood body lifted 0.04 so it spans y 0.04..1.24, a stone slab from 1.24 to 1.36 that
        /// overhangs by 0.03 on each side, and a thin wood strip on the front.
        /// </summary>
        internal static MagiaAltarIcon.Mesh3 BuildCollector()
        {
            var m = new MagiaAltarIcon.Mesh3();
            float bodyH = 1.2f;
            float bodyY = bodyH * 0.5f + 0.04f;
            var body = new MagiaAltarIcon.V3(0f, bodyY, 0f);
            m.Box(body, new MagiaAltarIcon.V3(CollectorW, bodyH, CollectorD), Wood, 0f);
            float slabH = 0.12f;
            var slab = new MagiaAltarIcon.V3(0f, bodyH + 0.04f + slabH * 0.5f, 0f);
            m.Box(slab, new MagiaAltarIcon.V3(CollectorW + 0.06f, slabH, CollectorD + 0.06f), Stone, 0.05f);
            // The strip is centred at y = 0.64*0.7 = 0.448 and at z = 0.262; with 0.024 thickness
            // it spans 0.250..0.274, starting exactly on the body's front face at CollectorD/2.
            var door = new MagiaAltarIcon.V3(0f, bodyY * 0.7f, CollectorD * 0.52f + 0.002f);
            m.Box(door, new MagiaAltarIcon.V3(CollectorW * 0.72f, 0.05f, 0.024f), Wood, 0f);
            return m;
        }

        /// <summary>
        /// A 0.04-wide shaft from y 0 to 1.1 and a 0.05-wide fire box at 1.09..1.21; SelfTest
        /// requires its icon to stay narrower than TorchMinOpaqueWidthFrac.
        /// </summary>
        internal static MagiaAltarIcon.Mesh3 BuildTorchThin_OLD()
        {
            var m = new MagiaAltarIcon.Mesh3();
            m.Box(new MagiaAltarIcon.V3(0f, 0.55f, 0f), new MagiaAltarIcon.V3(0.04f, 1.1f, 0.04f), TorchWood, 0f);
            m.Box(new MagiaAltarIcon.V3(0f, 1.15f, 0f), new MagiaAltarIcon.V3(0.05f, 0.12f, 0.05f), TorchFire, 0.6f);
            return m;
        }

        /// <summary>
        /// Stacked from the bottom up: a 0.22 shaft over 0..0.9 (centred at Cell, 0.45), a 0.38
        /// collar at 0.87..1.03, a 0.28 fire cube at 1.01..1.29 and a 0.16 tip at 1.26..1.44. The
        /// fire boxes get larger trailing values than the wood boxes.
        /// </summary>
        internal static MagiaAltarIcon.Mesh3 BuildTorchThick_NEW()
        {
            var m = new MagiaAltarIcon.Mesh3();
            m.Box(new MagiaAltarIcon.V3(0f, Cell, 0f), new MagiaAltarIcon.V3(0.22f, 0.90f, 0.22f), TorchWood, 0f);
            m.Box(new MagiaAltarIcon.V3(0f, 0.95f, 0f), new MagiaAltarIcon.V3(0.38f, 0.16f, 0.38f), TorchWood, 0f);
            m.Box(new MagiaAltarIcon.V3(0f, 1.15f, 0f), new MagiaAltarIcon.V3(0.28f, 0.28f, 0.28f), TorchFire, 0.7f);
            m.Box(new MagiaAltarIcon.V3(0f, 1.35f, 0f), new MagiaAltarIcon.V3(0.16f, 0.18f, 0.16f), TorchFire, 0.9f);
            return m;
        }

        internal static byte[] Render(MagiaAltarIcon.Mesh3 mesh, int n = Side) { return MagiaAltarIcon.Render(mesh, n); }

        /// <summary>
        /// Counts pixels whose summed absolute RGBA difference exceeds 24, and calls the icons
        /// distinct when at least minDiffPixels differ; 80 of 16384 pixels at 128x128 is about
        /// 0.5%. Null or unequal-length inputs count as distinct. The arrays are read four bytes at
        /// a time, so their lengths must be multiples of 4.
        /// </summary>
        internal static bool IconsDistinct(byte[] a, byte[] b, int minDiffPixels = 80)
        {
            if (a == null || b == null || a.Length != b.Length) return true;
            int diff = 0;
            for (int i = 0; i < a.Length; i += 4)
                if (Math.Abs(a[i] - b[i]) + Math.Abs(a[i + 1] - b[i + 1]) + Math.Abs(a[i + 2] - b[i + 2]) + Math.Abs(a[i + 3] - b[i + 3]) > 24)
                    diff++;
            return diff >= minDiffPixels;
        }

        internal static float OpaqueWidthFrac(byte[] rgba, int w, int h)
        {
            // Null data or a zero size gives 0.
            if (rgba == null || w < 1 || h < 1) return 0f;
            int minX = w, maxX = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Alpha at or below 20 counts as transparent; only byte 3 of each pixel is
                    // checked.
                    if (rgba[(y * w + x) * 4 + 3] <= 20) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                }
            // maxX stays -1 when no pixel is opaque.
            if (maxX < 0) return 0f;
            // Span from the leftmost to the rightmost opaque column over all rows; columns 40..87
            // on a 128-wide icon give 48/128 = 0.375. Transparent gaps inside the span are not
            // subtracted.
            return (float)(maxX - minX + 1) / (float)w;
        }

        /// <summary>
        /// Returns false at the first failing check, with detail naming that check, and returns
        /// true with a summary string only when every check passes.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!AssignOrderOk(true, true)) { detail = "assign order true/true"; return false; }
            if (AssignOrderOk(false, true) || AssignOrderOk(true, false)) { detail = "assign order must require model+icon"; return false; }

            // The same mesh rendered twice must not be reported distinct, which checks that Render
            // repeats its output and that IconsDistinct accepts equal images.
            var identicalProbe = new MagiaAltarIcon.Mesh3();
            identicalProbe.Box(new MagiaAltarIcon.V3(0f, 0.4f, 0f), new MagiaAltarIcon.V3(0.8f, 0.6f, 0.5f), Wood, 0f);
            var imgA = Render(identicalProbe, Side);
            var imgB = Render(identicalProbe, Side);
            if (IconsDistinct(imgA, imgB, minDiffPixels: 80)) { detail = "FAIL-old identical chest must NOT be distinct"; return false; }

            var w44 = Render(BuildWardrobe(4, 4), Side);
            var w42 = Render(BuildWardrobe(4, 2), Side);
            var w88 = Render(BuildWardrobe(8, 8), Side);
            var coll = Render(BuildCollector(), Side);
            if (w44 == null || w42 == null || w88 == null || coll == null) { detail = "render null"; return false; }

            // The fifth argument is the minimum fill: TorchMinOpaqueWidthFrac (0.25) for the
            // wardrobes and 0.20 for the collector. An empty returned string means the icon
            // passed.
            string w44Err = MagiaIconRules.Check(w44, Side, Side, Side, TorchMinOpaqueWidthFrac, 0.85f, centerSolid: true);
            string w42Err = MagiaIconRules.Check(w42, Side, Side, Side, TorchMinOpaqueWidthFrac, 0.85f, centerSolid: true);
            string w88Err = MagiaIconRules.Check(w88, Side, Side, Side, TorchMinOpaqueWidthFrac, 0.85f, centerSolid: true);
            string collErr = MagiaIconRules.Check(coll, Side, Side, Side, minFill: 0.20f, maxFill: 0.85f, centerSolid: true);

            if (w44Err.Length > 0) { detail = "4x4 " + w44Err; return false; }
            if (w42Err.Length > 0) { detail = "4x2 " + w42Err; return false; }
            if (w88Err.Length > 0) { detail = "8x8 " + w88Err; return false; }
            if (collErr.Length > 0) { detail = "kolektor " + collErr; return false; }
            // All three wardrobe sizes must differ pairwise, and the collector must differ from
            // the 4x4 and 8x8 wardrobes.
            if (!IconsDistinct(w44, w42) || !IconsDistinct(w44, w88) || !IconsDistinct(w42, w88)) { detail = "szafa sizes not distinct"; return false; }
            if (!IconsDistinct(w44, coll) || !IconsDistinct(w88, coll)) { detail = "kolektor not distinct from szafa"; return false; }

            // The torch pair brackets the width threshold from both sides: thin must be below 0.25
            // and thick at or above it, and the thick torch must also pass the general icon check.
            var torchThin = Render(BuildTorchThin_OLD(), Side);
            var torchThick = Render(BuildTorchThick_NEW(), Side);
            float thinFrac = OpaqueWidthFrac(torchThin, Side, Side);
            float thickFrac = OpaqueWidthFrac(torchThick, Side, Side);
            if (thinFrac >= TorchMinOpaqueWidthFrac) { detail = "FAIL-old thin torch width " + thinFrac.ToString("0.00") + " should be < " + TorchMinOpaqueWidthFrac; return false; }
            if (thickFrac < TorchMinOpaqueWidthFrac) { detail = "PASS-new torch width " + thickFrac.ToString("0.00") + " < " + TorchMinOpaqueWidthFrac; return false; }
            string torchErr = MagiaIconRules.Check(torchThick, Side, Side, Side, minFill: 0.20f, maxFill: 0.85f, centerSolid: true);
            if (torchErr.Length > 0) { detail = "torch thick " + torchErr; return false; }

            detail = "ok801 distinct szafa+kolektor icons + torch width FAIL-old thin PASS-new thick";
            return true;
        }
    }
}
