/*
 * Draws rune shapes from normalized polylines, feeds them to the glyph recognizer and checks that
 * each gets the expected id with a confident result, then runs the recognizer's own pattern
 * self-test. D turns each stroke's point pairs into dense points scaled by 200, Shear slants a
 * drawing, and Run seeds the default patterns before recognizing anything.
 */
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Auto-test 0.40.872 — znaki runiczne rozpoznawane bez pomyłek:
    ///   • Uruz: krótka prawa noga i zaokrąglony róg
    ///   • Ansuz: pień ponad ramionami (dawniej Thurisaz)
    ///   • Dagaz: dłuższy lewy bok (dawniej Mannaz); Mannaz pochylony 15° (dawniej Dagaz)
    /// </summary>
    internal static class MagiaSelfTest872
    {
        /// <summary>
        /// Each segment of a stroke laid out as x0,y0,x1,y1,… is sampled at 31 evenly spaced steps,
        /// and each point records its stroke index. From the second segment on, j starts at 1 so
        /// that shared corners appear only once. For example, a two-point stroke yields 31 points
        /// and a three-point stroke yields 61.
        /// </summary>
        private static List<MagiaGlyphRecognizer.Pt> D(float[][] strokes)
        {
            var L = new List<MagiaGlyphRecognizer.Pt>();
            for (int si = 0; si < strokes.Length; si++)
            {
                float[] s = strokes[si];
                for (int i = 0; i + 3 < s.Length; i += 2)
                    for (int j = (i == 0 ? 0 : 1); j <= 30; j++)
                    {            /* segmenty ciągłe */
                        float u = j / 30f;
                        L.Add(new MagiaGlyphRecognizer.Pt(200f * (s[i] + (s[i + 2] - s[i]) * u),
                                                            200f * (s[i + 1] + (s[i + 3] - s[i + 1]) * u), si));
                    }
            }
            return L;
        }
        /// <summary>
        /// Returns slanted copies and leaves the input arrays untouched. With k = 0.27, a point at
        /// y = 1 moves right by 0.27, which is roughly a 15° slant because tan 15° ≈ 0.268.
        /// </summary>
        private static float[][] Shear(float[][] s, float k)
        {                /* pochylenie: x += y * k */
            var R = new float[s.Length][];
            for (int j = 0; j < s.Length; j++)
            {
                R[j] = (float[])s[j].Clone();
                for (int i = 0; i + 1 < R[j].Length; i += 2) R[j][i] += R[j][i + 1] * k;
            }
            return R;
        }
        internal static int Run(StringBuilder sb)
        {
            int fail = 0;
            void T(bool ok, string d)
            {
                sb.AppendLine((ok ? "PASS " : "FAIL ") + "0.40.872: " + d);
                if (!ok) fail++;
            }
            void R(string name, int want, float[][]st)
            {
                MagiaGlyphRecognizer.Result r = MagiaGlyphRecognizer.Recognize(D(st));
                T(r.Id == want && r.Ok, name + " → " + (r.Id >= 0 ? r.Name : "brak") + (r.Ok ? "" : " (niepewne)"));
            }
            // Loads the default patterns first, so Recognize has patterns to compare against.
            MagiaGlyphRecognizer.EnsureDefaults();
            // Mannaz base shape: two vertical sides at x 0 and 0.7, with diagonals crossing from
            // the top corners down to y 0.35.
            var up = new float[][] { new float[] { 0, 0, 0, 1 }, new float[] { .7f, 0, .7f, 1 }, new float[] { 0, 1, .7f, .35f }, new float[] { .7f, 1, 0, .35f } };
            R("Uruz z krótką prawą nogą", 15, new float[][] { new float[] { 0, 0, 0, 1, .6f, .9f, .6f, .45f } });
            R("Uruz zaokrąglony", 15, new float[][] { new float[] { 0, 0, 0, .85f, .1f, 1, .45f, .95f, .6f, .8f, .6f, 0 } });
            R("Ansuz z pniem ponad ramionami (dawniej Thurisaz)", 12, new float[][] { new float[] { 0, 0, 0, 1.25f }, new float[] { 0, 1, .45f, .72f }, new float[] { 0, .7f, .396f, .45f } });
            R("Thurisaz", 16, new float[][] { new float[] { 0, 0, 0, 1 }, new float[] { 0, .7f, .5f, .5f, 0, .3f } });
            R("Dagaz z dłuższym lewym bokiem (dawniej Mannaz)", 20, new float[][] { new float[] { 0,-.25f, 0,1, .75f,0, .75f,1, 0,-.25f } });
            R("Mannaz pochylony 15° (dawniej Dagaz)",      14, Shear(up, .27f));
            R("Mannaz",                                    14, up);
            string why;
            T(MagiaGlyphRecognizer.SelfTest(out why) == 0, "wszystkie wzorce run nadal rozpoznawane jako one same " + why);
            return fail;
        }
    }
}
