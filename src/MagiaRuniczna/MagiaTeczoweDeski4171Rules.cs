/*
 * Decides which mesh filter counts as a floor tile's main surface. A filter is primary when its XZ
 * bounds cover at least 75% of the tile's snap box on each axis. Without snap points, it is
 * primary when its own size reaches 75% of the expected snap. Smaller filters are to use their own
 * bounds, and a filter shares the primary's snap only when both have the same nonzero transform
 * id. SelfTest checks these thresholds on 2×2 and 1×1 cases and reruns the fitting and adjacency
 * checks of MagiaTeczoweDeski4170Rules.
 */
namespace MagiaRuniczna
{
    /// <summary>
    /// private 0.41.71 — kanon _magiaTeczowe4171_* (czysta logika wyboru).
    /// </summary>
    internal static class MagiaTeczoweDeski4171Rules
    {
        /// <summary>
        /// Fraction of the snap size a filter must cover on each axis: 1.5 m for a 2 m tile and
        /// 0.75 m for a 1 m tile.
        /// </summary>
        internal const float CoverFrac = 0.75f;

        /// <summary>Filtr (XZ AABB) obejmuje znaczną część snapa płytki.</summary>
        internal static bool IsPrimary(
            float fminX, float fmaxX, float fminZ, float fmaxZ,
            MagiaTeczoweDeski4170Rules.SnapBox snap)
        {
            // An invalid snap box never yields a primary.
            if (!snap.Ok) return false;
            float ox, oz;
            if (!Overlap(fminX, fmaxX, fminZ, fmaxZ, snap, out ox, out oz)) return false;
            // Coverage is measured after clipping to the box, so a filter larger than the tile
            // (±1.036 m) still counts as 2 m. A filter of ±0.8 m gives 1.6 ≥ 1.5 and passes; ±0.7
            // m gives 1.4 and fails.
            return ox + 1e-6f >= snap.Sx * CoverFrac &&
                   oz + 1e-6f >= snap.Sz * CoverFrac;
        }

        /// <summary>Bez punktów snapowych: rozmiar filtra wobec siatki.</summary>
        internal static bool IsPrimaryNoSnap(float width, float length, float expectedSnap)
        {
            // An expected snap below 0.05 m makes every filter non-primary, so MustUseOwnAabb
            // returns true for it.
            if (expectedSnap < 0.05f) return false;
            // Negative sizes count as zero.
            float w = width < 0f ? 0f : width;
            float l = length < 0f ? 0f : length;
            return w + 1e-6f >= expectedSnap * CoverFrac &&
                   l + 1e-6f >= expectedSnap * CoverFrac;
        }

        /// <summary>
        /// Intersects the filter interval with the box on each axis; ox and oz are the resulting
        /// lengths. They are zero or negative when the ranges only touch or are disjoint, and the
        /// result is then false.
        /// </summary>
        internal static bool Overlap(
            float fminX, float fmaxX, float fminZ, float fmaxZ,
            MagiaTeczoweDeski4170Rules.SnapBox snap, out float ox, out float oz)
        {
            ox = 0f; oz = 0f;
            if (!snap.Ok) return false;
            float bx0 = snap.Cx - snap.Sx * 0.5f, bx1 = snap.Cx + snap.Sx * 0.5f;
            float bz0 = snap.Cz - snap.Sz * 0.5f, bz1 = snap.Cz + snap.Sz * 0.5f;
            float x0 = fminX > bx0 ? fminX : bx0;
            float x1 = fmaxX < bx1 ? fmaxX : bx1;
            float z0 = fminZ > bz0 ? fminZ : bz0;
            float z1 = fmaxZ < bz1 ? fmaxZ : bz1;
            ox = x1 - x0;
            oz = z1 - z0;
            return ox > 0f && oz > 0f;
        }

        /// <summary>
        /// Ten sam punkt snapowy: dziecko tego samego hosta na jednym prefabie.
        /// </summary>
        internal static bool ShareWithPrimary(int filterTransformId, int primaryTransformId)
        {
            // Id 0 never shares, even with itself.
            return filterTransformId != 0 && filterTransformId == primaryTransformId;
        }

        /// <summary>Własne AABB zamiast bazy rodzica (mały LOD).</summary>
        internal static bool MustUseOwnAabb(float width, float length, float expectedSnap)
        {
            // True for exactly the filters that fail the size test, e.g. 0.4 × 0.4 against a 2 m
            // snap, whose threshold is 1.5 m.
            return !IsPrimaryNoSnap(width, length, expectedSnap);
        }

        internal static bool SelfTest(out string why)
        {
            MagiaTeczoweDeski4170Rules.SnapBox b;
            if (!MagiaTeczoweDeski4170Rules.FromPoints(
                    new float[] { -1f, 1f, -1f, 1f },
                    new float[] { -1f, -1f, 1f, 1f }, out b))
            { why = "AABB 2×2"; return false; }

            if (!IsPrimary(-1f, 1f, -1f, 1f, b))
            { why = "pełna płytka jest główna"; return false; }
            if (!IsPrimary(-1.036f, 1.036f, -1.036f, 1.036f, b))
            { why = "siatka 0.41.66 (2,07 m) jest główna"; return false; }
            if (IsPrimary(-0.2f, 0.2f, -0.2f, 0.2f, b))
            { why = "mały LOD nie jest główny"; return false; }
            if (!IsPrimary(-0.8f, 0.8f, -0.8f, 0.8f, b))
            { why = "1,6 m (80%) powinno być główne"; return false; }
            if (IsPrimary(-0.7f, 0.7f, -0.7f, 0.7f, b))
            { why = "1,4 m (70%) nie pokrywa większości"; return false; }

            MagiaTeczoweDeski4170Rules.SnapBox s;
            if (!MagiaTeczoweDeski4170Rules.FromPoints(
                    new float[] { -0.5f, 0.5f, -0.5f, 0.5f },
                    new float[] { -0.5f, -0.5f, 0.5f, 0.5f }, out s))
            { why = "AABB 1×1"; return false; }

            if (!IsPrimary(-0.5f, 0.5f, -0.5f, 0.5f, s))
            { why = "1×1 pełna jest główna"; return false; }
            if (IsPrimary(-0.15f, 0.15f, -0.15f, 0.15f, s))
            { why = "mały filtr 1×1 nie jest główny"; return false; }

            // Without snap points, a 2 m filter on a 2 m grid is primary and a 0.4 m one is not.
            if (!IsPrimaryNoSnap(2f, 2f, 2f) || IsPrimaryNoSnap(0.4f, 0.4f, 2f))
            { why = "bez punktów: rozmiar wobec siatki"; return false; }
            if (!MustUseOwnAabb(0.4f, 0.4f, 2f) || MustUseOwnAabb(2f, 2f, 2f))
            { why = "własne AABB tylko dla małego filtra"; return false; }
            if (!ShareWithPrimary(12, 12) || ShareWithPrimary(12, 13) || ShareWithPrimary(0, 0))
            { why = "współdzielenie tylko na tym samym transformie"; return false; }

            MagiaTeczoweDeski4169Rules.Fit f = MagiaTeczoweDeski4170Rules.FitToSnap("wood_floor", b);
            if (f.N != 10) { why = "n 2×2"; return false; }
            float cx, cz;
            MagiaTeczoweDeski4170Rules.FitCenter(b, 99f, 99f, out cx, out cz);
            if (!MagiaTeczoweDeski4170Rules.EdgesWithinInset(b, f, cx, cz, out why)) return false;

            /* sąsiedzi bez zachodzenia — tak jak 0.41.70 */
            MagiaTeczoweDeski4170Rules.SnapBox pL, pR;
            MagiaTeczoweDeski4170Rules.FromPoints(new float[] { 0f, 2f, 0f, 2f }, new float[] { 0f, 0f, 2f, 2f }, out pL);
            MagiaTeczoweDeski4170Rules.FromPoints(new float[] { 2f, 4f, 2f, 4f }, new float[] { 0f, 0f, 2f, 2f }, out pR);
            MagiaTeczoweDeski4169Rules.Fit a1 = MagiaTeczoweDeski4170Rules.FitToSnap("wood_floor", pL);
            MagiaTeczoweDeski4169Rules.Fit a2 = MagiaTeczoweDeski4170Rules.FitToSnap("wood_floor", pR);
            float acx, acz, acx2, acz2;
            MagiaTeczoweDeski4170Rules.FitCenter(pL, 0f, 0f, out acx, out acz);
            MagiaTeczoweDeski4170Rules.FitCenter(pR, 0f, 0f, out acx2, out acz2);
            if (!MagiaTeczoweDeski4170Rules.AdjacentNoOverlap(a1, acx, acz, a2, acx2, acz2, out why)) return false;

            MagiaTeczoweDeski4169Rules.Fit u = MagiaTeczoweDeski4170Rules.FitToSnap("wood_floor_1x1", s);
            if (u.N != 5) { why = "n 1×1"; return false; }
            MagiaTeczoweDeski4170Rules.FitCenter(s, 0f, 0f, out cx, out cz);
            if (!MagiaTeczoweDeski4170Rules.EdgesWithinInset(s, u, cx, cz, out why)) return false;

            why = "główny filtr, mały LOD na własnym AABB, wpasowanie i styk jak 0.41.70";
            return true;
        }
    }
}
