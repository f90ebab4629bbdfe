using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Przyciąganie rysunku do mierzonego kształtu (§4.11.8 ZNAKI).
    /// Czysta matematyka bez Unity tam, gdzie się da — test stoi na niej.
    /// </summary>
    public static class MagiaGlyphSnap
    {
        // §4.11.8: okno animacji i proporcja ciągnienia.
        public const float Seconds = 0.4f;
        public const float Expand = 0.05f;
        // część rozmiaru: punkt bliżej idealnego niż tyle jest do niego przyciągany.
        public const float NearFrac = 0.25f;

        /// Krzywa wygładzająca ruch w czasie.
        public static float Ease(float t)
        {
            // Clamps t into 0..1 first, so callers may pass raw elapsed fractions; smoothstep
            // gives 0 at 0, 1 at 1 and 0.5 at 0.5, with zero slope at both ends.
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            return t * t * (3f - 2f * t);
        }

        // ---- odległość do idealnego ----

        public static void Nearest(float[] ideal, float px, float py, out float qx, out float qy, out float dist)
        {
            qx = px; qy = py; dist = float.MaxValue;
            // ideal is a flat x,y polyline, and each step reads the segment from point s/2 to
            // point s/2+1; fewer than 4 floats leaves q at p and dist at float.MaxValue.
            for (int s = 0; s + 3 < ideal.Length; s += 2)
            {
                float ax = ideal[s], ay = ideal[s + 1], bx = ideal[s + 2], by = ideal[s + 3];
                float dx = bx - ax, dy = by - ay;
                float len2 = dx * dx + dy * dy;
                // A zero-length segment projects onto its start point instead of dividing by zero.
                float u = len2 < 1e-12f ? 0f : ((px - ax) * dx + (py - ay) * dy) / len2;
                // Clamping u keeps the foot of the perpendicular on the segment, so beyond an end
                // the nearest point is that end.
                u = u < 0f ? 0f : (u > 1f ? 1f : u);
                float qx0 = ax + dx * u, qy0 = ay + dy * u;
                float d = (float)Math.Sqrt((px - qx0) * (px - qx0) + (py - qy0) * (py - qy0));
                if (d < dist) { dist = d; qx = qx0; qy = qy0; }
            }
        }

        // ---- ruch domknięcia ----

        /// <summary>Co ma zrobić z każdym oczkiem. moves[i]=true gdy punkt leży od idealnego
        /// najwyżej o NearFrac rozmiaru — wtedy jedzie na najbliższy punkt idealnego; dalsze oczka
        /// zostają nietknięte, a ich cel to one same.</summary>
        public static void Prepare(float[] src, float[] ideal, float size, float[] tgt, bool[] moves)
        {
            // src and ideal are flat x,y arrays; tgt must be at least src.Length long and moves at
            // least n long.
            int n = src.Length / 2;
            for (int i = 0; i < n; i++)
            {
                float qx, qy, dist;
                Nearest(ideal, src[2 * i], src[2 * i + 1], out qx, out qy, out dist);
                // The threshold scales with size: for size 200 and NearFrac 0.25, points within 50
                // units move.
                bool go = dist <= NearFrac * size;
                moves[i] = go;
                tgt[2 * i] = go ? qx : src[2 * i];
                tgt[2 * i + 1] = go ? qy : src[2 * i + 1];
            }
        }

        /// <summary>Jedna klatka: od oczka do celu i o Expand od środka.</summary>
        public static void Frame(float[] src, float[] tgt, float cx, float cy, float t, float[] dst)
        {
            float e = Ease(t);
            float scale = 1f + Expand * e;
            for (int i = 0; i + 1 < src.Length; i += 2)
            {
                // Lerps each point toward its target by eased t, then scales about (cx,cy), so t=0
                // reproduces src exactly.
                float x = src[i] + (tgt[i] - src[i]) * e;
                float y = src[i + 1] + (tgt[i + 1] - src[i + 1]) * e;
                // At t=1 the scale is 1+Expand=1.05: a point at radius 100 ends at 105, and the
                // spike at (20,10) that does not move ends at (21,10.5).
                dst[i] = cx + (x - cx) * scale;
                dst[i + 1] = cy + (y - cy) * scale;
            }
        }

        // ---- wygląd w czasie ----

        /// <summary>Kreska znikająca.</summary>
        public static float Alpha(float t)
        {
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            // Alpha stays near 1 early and reaches 0 only at t=1.
            return 1f - t * t * t;                       // wolno, potem szybko do zera
        }

        /// <summary>Grubość: zwęża się w reakcji na samo przyciąganie — 1 → 1−Seconds (§4.11.8).</summary>
        public static float Thin(float t)
        {
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            // Seconds also serves as the thinning amount here: width goes from 1 at t=0 to 0.6 at
            // t=1.
            return 1f - Seconds * Ease(t);
        }

        // ---- dym ----

        /// <summary>Test przyciągania: drżący okrąg z jednym kolcem przyciągany do okręgu r=100.</summary>
        public static bool Smoke()
        {
            bool ok = true;

            // idealny: okrąg r=100 z 48 odcinków, pętla domknięta
            float[] ideal = new float[98];
            // 49 points, with the last equal to the first, so 48 segments close the loop.
            for (int k = 0; k <= 48; k++)
            {
                double a = k * 2.0 * Math.PI / 48.0;
                ideal[2 * k] = (float)Math.Cos(a) * 100f;
                ideal[2 * k + 1] = (float)Math.Sin(a) * 100f;
            }

            // rysunek: 40 oczek okręgu r=100 z drżeniem ±8 i kolec w środku
            float[] src = new float[82];
            System.Random rng = new System.Random(5);
            for (int j = 0; j < 40; j++)
            {
                double a = j * 2.0 * Math.PI / 40.0;
                // The radius varies by ±8 around 100, which stays within the 50-unit pull distance
                // for size 200.
                float rr = 100f + (float)(rng.NextDouble() - 0.5) * 16f;
                src[2 * j] = (float)Math.Cos(a) * rr;
                src[2 * j + 1] = (float)Math.Sin(a) * rr;
            }
            // The 41st point lies about 78 from the circle, beyond the 50 threshold, so it must
            // stay put.
            src[80] = 20f; src[81] = 10f;

            float[] tgt = new float[src.Length];
            bool[] moves = new bool[41];
            float[] f = new float[src.Length];
            Prepare(src, ideal, 200f, tgt, moves);
            ok &= moves[0] && moves[39] && !moves[40];   // kolec zostaje

            // T=0: rysunek nietknięty
            Frame(src, tgt, 0f, 0f, 0f, f);
            for (int i = 0; i < src.Length; i++) ok &= Math.Abs(f[i] - src[i]) < 1e-3f;

            // T=1: każdy punkt dojechał na wyliczony okrąg (bez kolca, który stoi)
            Frame(src, tgt, 0f, 0f, 1f, f);
            for (int k = 0; k < 40; k++)
            {
                float rr = (float)Math.Sqrt(f[2 * k] * f[2 * k] + f[2 * k + 1] * f[2 * k + 1]);
                // The expected radius is 100 × 1.05; the 0.5 tolerance absorbs chord error from
                // the 48-segment polygon.
                ok &= Math.Abs(rr - 104.99999f) < 0.5f;  // 100 + expand 5%
            }
            // The unmoved spike x is 20 × 1.05 = 21.
            ok &= Math.Abs(f[80] - 21f) < 1e-3f;

            // krzywa: start stoi, koniec dojeżdża
            ok &= Ease(0f) == 0f && Ease(1f) == 1f && Ease(0.5f) > 0.45f && Ease(0.5f) < 0.55f;
            ok &= Alpha(0f) == 1f && Alpha(1f) == 0f && Thin(0f) == 1f && Thin(1f) < 1f;
            return ok;
        }
    }
}
