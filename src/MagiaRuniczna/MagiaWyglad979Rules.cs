/*
 * Unity-free math and settings for the 979 look: shader donor prefab names, rune emission values,
 * a plank thickness clamp and the rune U scale. MetersPerUv measures how many meters of mesh one
 * unit of U and one unit of V span. RuneUScale turns those into a U multiplier matching the rune
 * texture's aspect, which MagiaWyglad979.FixRuneUv applies to meshes. SelfTest checks a sample
 * plank and the guard cases.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Czyste reguły 979: bez UnityEngine, liczone i sprawdzane testem.
    internal static class MagiaWyglad979Rules
    {
        internal static readonly string[] PlantShaderDonors = { "Bush01", "Pickable_Dandelion", "Bush02_en", "FernFiddleHead" };
        internal static readonly string[] PieceShaderDonors = { "woodwall", "wood_floor", "stone_wall_1x1" };

        internal const float RuneTexAspect = 8f;
        internal const float RuneEmitR = 0.10f, RuneEmitG = 0.17f, RuneEmitB = 0.32f;
        internal const float PalisadeRuneEmit = 0.22f;

        internal const float PlankThickMax = 0.30f;
        /// <summary>
        /// NaN, or any value at or below min, gives min; anything above PlankThickMax gives 0.30.
        /// For example, 0.010 with min 0.045 gives 0.045, and 2 gives 0.30.
        /// </summary>
        internal static float PlankThick(float original, float min)
        {
            if (float.IsNaN(original) || original <= min) return min;
            return original > PlankThickMax ? PlankThickMax : original;
        }

        // Średnia (ważona polem trójkątów) liczba metrów na jednostkę U i V.
        internal static bool MetersPerUv(IList<float> pos, IList<float> uv, IList<int> tris, out double mu, out double mv)
        {
            mu = mv = 0;
            double area = 0;
            // For each triangle, inverting its 2×2 UV edge matrix gives the 3D change per unit of
            // U and of V. Their lengths are averaged, weighted by triangle area, which is half the
            // cross product's length. Triangles with a near-zero UV determinant or zero area are
            // skipped, and false comes back when none remain.
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                double ud = uv[b * 2] - uv[a * 2], vd = uv[b * 2 + 1] - uv[a * 2 + 1];
                double ue = uv[c * 2] - uv[a * 2], ve = uv[c * 2 + 1] - uv[a * 2 + 1];
                double det = ud * ve - ue * vd;
                if (Math.Abs(det) < 1e-9) continue;
                double[] e1 = { pos[b * 3] - pos[a * 3], pos[b * 3 + 1] - pos[a * 3 + 1], pos[b * 3 + 2] - pos[a * 3 + 2] };
                double[] e2 = { pos[c * 3] - pos[a * 3], pos[c * 3 + 1] - pos[a * 3 + 1], pos[c * 3 + 2] - pos[a * 3 + 2] };
                double mix = 0, miv = 0;
                for (int i = 0; i < 3; i++)
                {
                    double du = (ve * e1[i] - vd * e2[i]) / det;
                    double dv = (-ue * e1[i] + ud * e2[i]) / det;
                    mix += du * du;
                    miv += dv * dv;
                }
                double cx = e1[1] * e2[2] - e1[2] * e2[1];
                double cy = e1[2] * e2[0] - e1[0] * e2[2];
                double cz = e1[0] * e2[1] - e1[1] * e2[0];
                double size = Math.Sqrt(cx * cx + cy * cy + cz * cz) * 0.5;
                if (size <= 0) continue;
                mu += Math.Sqrt(mix) * size;
                mv += Math.Sqrt(miv) * size;
                area += size;
            }
            if (area <= 0) return false;
            mu /= area; mv /= area;
            return mu > 0 && mv > 0;
        }

        /// <summary>
        /// Returns the multiplier that makes one U unit span aspect times the meters of one V unit.
        /// SelfTest's 1.8 × 0.18 plank, with U 0–7.393 and V 0.12–0.88, gives mu ≈ 0.2435, mv ≈
        /// 0.2368 and scale ≈ 0.1285, so U then covers about 0.95 repeats. Nonpositive inputs, NaN
        /// or results outside 0.02–50 give 1, which FixRuneUv treats as no change.
        /// </summary>
        internal static float RuneUScale(double mu, double mv, float aspect = RuneTexAspect)
        {
            if (mu <= 0 || mv <= 0 || aspect <= 0f) return 1f;
            double scale = mu / (aspect * mv);
            if (double.IsNaN(scale) || scale < 0.02 || scale > 50) return 1f;
            return (float)scale;
        }

        /// <summary>
        /// Collects every failure and joins them with semicolons into why, so an empty why means
        /// all passed. The sample plank is one rectangle split into two triangles.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var bad = new List<string>();
            var pos = new float[] { 0, 0, 0, 1.8f, 0, 0, 1.8f, 0.18f, 0, 0, 0.18f, 0 };
            var uv = new float[] { 0, 0.12f, 7.393f, 0.12f, 7.393f, 0.88f, 0, 0.88f };
            var tris = new[] { 0, 1, 2, 0, 2, 3 };
            if (!MetersPerUv(pos, uv, tris, out var mu, out var mv)) bad.Add("liczenie");
            else
            {
                float s = RuneUScale(mu, mv);
                double reps = 7.393 * s;
                if (Math.Abs(reps - 0.95) > 0.05) bad.Add("powtórzenia " + reps.ToString("0.00"));
                double cmBand = (1.8 / (reps * 16.0)) * 100.0;
                if (cmBand < 8.0) bad.Add("runa za mała: " + cmBand.ToString("0.0") + " cm");
            }
            if (PlankThick(0.2f, 0.045f) != 0.2f || PlankThick(0.010f, 0.045f) != 0.045f || PlankThick(2f, 0.045f) != PlankThickMax)
                bad.Add("grubość desek");
            if (RuneUScale(0, 1) != 1f || RuneUScale(1, 0) != 1f) bad.Add("zabezpieczenie");
            why = string.Join("; ", bad.ToArray());
            return bad.Count == 0;
        }
    }
}
