/*
 * Fixed-formula plank layout for the two floor tiles. A tile name selects a 2 m or 1 m snap, and
 * the snap sets a target square 4 mm smaller. FitFloor scales a row of N planks so that planks
 * plus gaps exactly fill that target while keeping a 0.04 gap-to-plank ratio. MaxExtent walks
 * every plank, gap and outer corner to get the layout's half-extents. SelfTest checks the counts,
 * the ratio, the fill, and that those extents stay within snap/2 − Inset.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// private 0.41.69 — kanon _magiaTeczowe4169_* (czyste twarde obliczenia).
    /// Deski mają rozmiar SNAPÓW kafla (2 lub 1 m), nie dowolny prostokąt.
    /// Aktywne są tylko podłogi budowy 2×2 i 1×1 (snap = rozmiar kafla).
    /// Poniższe stałe są potwierdzeniem logiki 0.41.64/0.41.68, bez wpływu na
    /// stan 0.41.68. Dopasowanie: docelowy obszar snap − 0.004 m (na fugi),
    /// N = round(szerokość/(0.2 + 0.008)); gap = stosunek szczelin 0.04
    /// ku PlankW; bounding nie wychodzi poza snap − 2 mm.
    /// </summary>
    internal static class MagiaTeczoweDeski4169Rules
    {
        /// <summary>
        /// Margin left on each side of the snap; it is subtracted twice to get the target size, so
        /// a 2 m snap becomes 1.996 m.
        /// </summary>
        internal const float Inset = 0.002f;
        internal const float Snap2 = 2.0f;
        internal const float Snap1 = 1.0f;
        /// <summary>
        /// Nominal plank width and gap: one plank plus one gap is 0.208 m, which PlankCount divides
        /// by, and Gap/PlankW = 0.04 is the ratio every fit keeps.
        /// </summary>
        internal const float PlankW = 0.200f;
        internal const float Gap = 0.008f;

        /// <summary>Prefab budowy, które dostają podłogi deskowe.</summary>
        internal static bool IsFloorTile(string vanilla) =>
            vanilla != null &&
            (vanilla == "wood_floor" || vanilla == "wood_floor_1x1");

        /// <summary>Rozmiar snapa kafla: 2 m dla 2×2, 1 m dla 1×1.</summary>
        internal static float SnapOf(string vanilla)
        {
            // Any name other than the 1×1 tile, including null, falls back to the 2 m snap.
            return vanilla == "wood_floor_1x1" ? Snap1 : Snap2;
        }

        /// <summary>
        /// Number of planks across a width: width / 0.208 rounded to nearest with ties to even, at
        /// least 1; 2 m gives 9.615 → 10 and 1 m gives 4.81 → 5.
        /// </summary>
        internal static int PlankCount(float width)
        {
            // Tiny or negative widths are raised to 0.05 m, which rounds to 0 and is then lifted
            // to the minimum of one plank.
            if (width < 0.05f) width = 0.05f;
            int m = (int)Math.Round(width / (PlankW + Gap), MidpointRounding.ToEven);
            return m < 1 ? 1 : m;
        }

        /// <summary>
        /// Resolved layout: N planks of PlankW separated by Gap across Width, each plank running
        /// Length.
        /// </summary>
        internal struct Fit
        {
            public int N;
            public float PlankW;
            public float Gap;
            public float Width;
            public float Length;
        }

        /// <summary>Dopasowanie do snapa: docelowa = snap − 0.004.</summary>
        internal static Fit FitFloor(string vanilla, float sourceWidth, float sourceLength)
        {
            float snap = SnapOf(vanilla);
            float target = snap - 2f * Inset;
            if (target < 0.05f) target = 0.05f;
            // The plank count comes from the source width when it is above 0.05 m, otherwise from
            // the snap itself.
            int n = PlankCount(sourceWidth > 0.05f ? sourceWidth : snap);
            float gap0 = Gap / PlankW;
            // Width measured in plank units: n planks plus n−1 gaps of 0.04 plank each; for n = 10
            // that is 10.36.
            float denom = n + (n - 1) * gap0;
            if (denom < 1e-6f) denom = 1f;
            // Scales the plank so that n·plankW + (n−1)·gap equals target exactly; for the 2 m
            // tile this gives 1.996 / 10.36 ≈ 0.19266 m planks and 0.00771 m gaps.
            float plankW = target / denom;
            float gap = plankW * gap0;

            Fit f;
            f.N = n;
            f.PlankW = plankW;
            f.Gap = gap;
            f.Width = target;
            // Length uses the same target as Width, so the result is always a square of snap − 4
            // mm.
            f.Length = target;
            return f;
        }

        /// <summary>
        /// Computes half-extents: the largest absolute offset along width (maxW) and length (maxL)
        /// over the corners of each plank, the outer Width×Length box, and each gap. For a fitted
        /// layout the planks span exactly Width, so maxW = Width/2 and maxL = Length/2.
        /// </summary>
        internal static void MaxExtent(Fit f, out float maxW, out float maxL)
        {
            maxW = 0f;
            maxL = 0f;
            float halfL = f.Length * 0.5f;
            float total = f.N * f.PlankW + (f.N - 1) * f.Gap;
            for (int i = 0; i < f.N; i++)
            {
                // Planks are laid side by side starting at −total/2, stepping one plank plus one
                // gap each time, so the row is centred on zero.
                float offW = -total * 0.5f + i * (f.PlankW + f.Gap);
                float wp = offW + f.PlankW;
                Acc(offW, -halfL, ref maxW, ref maxL);
                Acc(wp, -halfL, ref maxW, ref maxL);
                Acc(wp, halfL, ref maxW, ref maxL);
                Acc(offW, halfL, ref maxW, ref maxL);
            }
            float halfW = f.Width * 0.5f;
            Acc(-halfW, -halfL, ref maxW, ref maxL);
            Acc(halfW, -halfL, ref maxW, ref maxL);
            Acc(halfW, halfL, ref maxW, ref maxL);
            Acc(-halfW, halfL, ref maxW, ref maxL);
            for (int i = 0; i < f.N - 1; i++)
            {
                float offW = -total * 0.5f + i * (f.PlankW + f.Gap);
                float ws = offW + f.PlankW;
                float wg = ws + f.Gap;
                Acc(ws, -halfL, ref maxW, ref maxL);
                Acc(wg, -halfL, ref maxW, ref maxL);
                Acc(wg, halfL, ref maxW, ref maxL);
                Acc(ws, halfL, ref maxW, ref maxL);
            }
        }

        private static void Acc(float w, float l, ref float maxW, ref float maxL)
        {
            float aw = w < 0f ? -w : w;
            float al = l < 0f ? -l : l;
            if (aw > maxW) maxW = aw;
            if (al > maxL) maxL = al;
        }

        internal static bool SelfTest(out string why)
        {
            if (PlankCount(2f) != 10 || PlankCount(1f) != 5)
            { why = "liczba desek 10 / 5"; return false; }
            if (IsFloorTile("woodwall") || IsFloorTile("wood_beam") ||
                !IsFloorTile("wood_floor") || !IsFloorTile("wood_floor_1x1"))
            { why = "IsFloorTile tylko 2×2 i 1×1"; return false; }

            string[] tiles = { "wood_floor", "wood_floor_1x1" };
            float gr = Gap / PlankW;
            foreach (string vanilla in tiles)
            {
                float snap = SnapOf(vanilla);
                Fit f = FitFloor(vanilla, snap, snap);
                int expectN = vanilla == "wood_floor_1x1" ? 5 : 10;
                if (f.N != expectN)
                { why = "n " + vanilla; return false; }
                if (Math.Abs(f.Gap / f.PlankW - gr) > 1e-6f)
                { why = "stosunek szczelin " + vanilla; return false; }
                float target = snap - 2f * Inset;
                if (Math.Abs(f.Width - target) > 1e-6f ||
                    Math.Abs(f.Length - f.Width) > 1e-6f)
                { why = "box " + vanilla; return false; }
                // Planks and gaps must add up to the target width, so the fit leaves no slack
                // inside the inset.
                float total = f.N * f.PlankW + (f.N - 1) * f.Gap;
                if (Math.Abs(total - f.Width) > 1e-6f)
                { why = "total vs box " + vanilla; return false; }
                float mw, ml;
                MaxExtent(f, out mw, out ml);
                // Allowed half-extent: 0.998 m for the 2 m tile and 0.498 m for the 1 m tile.
                float bMax = snap * 0.5f - Inset;
                if (mw > bMax + 1e-6f || ml > bMax + 1e-6f)
                {
                    why = "wyjście poza snap−inset " + vanilla + " " + mw + " " + ml;
                    return false;
                }
            }
            int n2 = PlankCount(2f);
            // With the nominal 0.2 m plank and 0.008 m gap, ten planks span 10·0.2 + 9·0.008 =
            // 2.072 m; this check pins the unscaled constants.
            if (Math.Abs(n2 * PlankW + (n2 - 1) * Gap - 2.072f) > 1e-6f)
            { why = "wzór 0.41.68 zmieniony"; return false; }

            why = "n 10/5, stosunek szczelin, bounding w snap−2 mm, wzór 68 bez zmian";
            return true;
        }
    }
}
