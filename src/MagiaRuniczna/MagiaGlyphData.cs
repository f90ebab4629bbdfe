/*
 * Reduces drawn glyph strokes, stored as flat x,y float arrays, to a point budget and serialises
 * them to bytes and back. Fit drops degenerate strokes, then reruns Ramer–Douglas–Peucker
 * simplification with a growing tolerance until the budget is met. Pack quantises the fitted
 * strokes into 16-bit little-endian values behind a version marker. Unpack reads both that layout
 * and the older one-byte-count layout and stops at the first malformed stroke. Guard limits on
 * stroke and point counts bound the work done on any input, and Smoke exercises these paths on
 * built-in data.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Upraszczanie, pakowanie i rozpakowywanie kresek znaku.
    public static class MagiaGlyphData
    {
        /// <summary>
        /// Fit keeps at most this many strokes and Unpack reads no more than this; Unpack also
        /// refuses any stroke that would push the total past GuardPoints.
        /// </summary>
        public const int GuardStrokes = 2000;
        public const int GuardPoints = 40000;
        public const int TriangleMaxPoints = 320;

        // Wersja 2 ma zmienną liczbę kresek i punktów (16 bitów). Wersja 1 zapisuje
        // liczbę kresek i punktów w jednym bajcie, najwyżej 12 kresek.
        private const float Scale = 10000f;
        /// <summary>
        /// Coordinates are clamped to ±0.6 and stored as value × 10000 in a signed short, giving
        /// steps of 0.0001. For example, 0.1234 is stored as 1234, and 0.7 is clamped to 6000.
        /// </summary>
        private const float Limit = 0.6f;
        /// <summary>
        /// A version 1 buffer starts with its stroke count, which may be at most 12, so it can
        /// never begin with this marker.
        /// </summary>
        private const byte V2 = 0xFF;
        public const float BaseTolerance = 0.003f;
        /// <summary>
        /// Fit drops two-point strokes shorter than this.
        /// </summary>
        private const float MinStroke = 0.00005f;

        public static int PointCount(List<float[]> strokes)
        {
            int n = 0;
            // A trailing odd float in a stroke is ignored.
            if (strokes != null) for (int i = 0; i < strokes.Count; i++) n += strokes[i].Length / 2;
            return n;
        }

        public static List<float[]> Fit(List<float[]> strokes, int maxPoints)
        {
            var res = new List<float[]>();
            if (strokes == null) return res;
            for (int i = 0; i < strokes.Count; i++)
            {
                // A stroke needs two full points, which is four floats.
                if (strokes[i] == null || strokes[i].Length < 4) continue;
                if (res.Count >= GuardStrokes) break;
                if (strokes[i].Length > 4 || PathLength(strokes[i]) >= MinStroke) res.Add(strokes[i]);
            }

            float tol = BaseTolerance;
            List<float[]> cur = null;
            // Each pass re-simplifies the filtered originals, not the previous pass's output, with
            // tolerance 0.003 × 1.5^pass. After 30 passes, the last result is returned even if it
            // is still over budget.
            for (int pass = 0; pass < 30; pass++)
            {
                cur = new List<float[]>(res.Count);
                for (int i = 0; i < res.Count; i++)
                {
                    var s = Simplify(res[i], tol);
                    if (s.Length >= 4) cur.Add(s);
                }
                // The second test ends the loop once every stroke is down to its two endpoints,
                // which Simplify never removes. For example, 60 strokes cannot drop below 120
                // points, so a 100-point budget stops there.
                if (PointCount(cur) <= maxPoints || PointCount(cur) <= cur.Count * 2) break;
                tol *= 1.5f;
            }
            return cur;
        }

        // Test i eksport używają tego samego uproszczenia bez limitu punktów.
        public static List<float[]> Fit(List<float[]> strokes) { return Fit(strokes, int.MaxValue); }

        public static float PathLength(float[] s)
        {
            float sum = 0;
            for (int i = 2; i + 1 < s.Length; i += 2)
            {
                float dx = s[i] - s[i - 2], dy = s[i + 1] - s[i - 1];
                sum += (float)Math.Sqrt(dx * dx + dy * dy);
            }
            return sum;
        }

        private static float[] Simplify(float[] s, float tol)
        {
            int np = s.Length / 2;
            // Two-point strokes come back as copies, so the result never shares an array with the
            // input.
            if (np <= 2) return (float[])s.Clone();
            var keep = new bool[np];
            keep[0] = keep[np - 1] = true;
            var stack = new Stack<int[]>();
            stack.Push(new[] { 0, np - 1 });
            while (stack.Count > 0)
            {
                var seg = stack.Pop();
                int i0 = seg[0], i1 = seg[1];
                if (i1 <= i0 + 1) continue;
                float ax = s[2 * i0], ay = s[2 * i0 + 1], bx = s[2 * i1], by = s[2 * i1 + 1];
                float dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
                float worst = -1; int wi = -1;
                for (int j = i0 + 1; j < i1; j++)
                {
                    float px = s[2 * j] - ax, py = s[2 * j + 1] - ay;
                    // This is the distance to the segment rather than the infinite line, because
                    // the projection factor is clamped to 0..1; coinciding endpoints fall back to
                    // the distance from the first one. For example, on (0,0)–(1,0) the point (0.5,
                    // 0.002) is 0.002 away, under the 0.003 tolerance, so it is dropped.
                    float d = len2 < 1e-12f
                        ? (float)Math.Sqrt(px * px + py * py)
                        : (float)Math.Sqrt((px - Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2)) * dx) *
                                           (px - Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2)) * dx) +
                                           (py - Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2)) * dy) *
                                           (py - Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2)) * dy));
                    if (d > worst) { worst = d; wi = j; }
                }
                // The farthest point beyond the tolerance is kept, and both halves are queued for
                // the same test.
                if (worst > tol && wi > 0) { keep[wi] = true; stack.Push(new[] { i0, wi }); stack.Push(new[] { wi, i1 }); }
            }
            var outp = new List<float>();
            // Kept points are emitted in their original order.
            for (int i = 0; i < np; i++) if (keep[i]) { outp.Add(s[2 * i]); outp.Add(s[2 * i + 1]); }
            return outp.ToArray();
        }

        public static byte[] Pack(List<float[]> strokes, int maxPoints)
        {
            var s = Fit(strokes, maxPoints);
            // No usable strokes gives a zero-length array, which Unpack reads as an empty list.
            if (s.Count == 0) return new byte[0];
            var b = new List<byte>(5 + PointCount(s) * 4 + s.Count * 2);
            b.Add(V2);
            // The stroke count fits 16 bits because Fit caps it at 2000.
            AddUShort(b, s.Count);
            for (int i = 0; i < s.Count; i++)
            {
                // A stroke longer than 65535 points is cut to its first 65535.
                int n = Math.Min(65535, s[i].Length / 2);
                AddUShort(b, n);
                for (int k = 0; k < n; k++)
                {
                    AddShort(b, Quant(s[i][2 * k]));
                    AddShort(b, Quant(s[i][2 * k + 1]));
                }
            }
            return b.ToArray();
        }

        public static byte[] Pack(List<float[]> strokes) { return Pack(strokes, int.MaxValue); }

        private static short Quant(float v)
        {
            return (short)Math.Round(Math.Max(-Limit, Math.Min(Limit, v)) * Scale);
        }

        private static void AddShort(List<byte> b, short v) { b.Add((byte)(v & 0xFF)); b.Add((byte)((v >> 8) & 0xFF)); }
        /// <summary>
        /// Only the low 16 bits of v are written, low byte first.
        /// </summary>
        private static void AddUShort(List<byte> b, int v) { b.Add((byte)(v & 0xFF)); b.Add((byte)((v >> 8) & 0xFF)); }

        public static List<float[]> Unpack(byte[] data)
        {
            var res = new List<float[]>();
            if (data == null || data.Length < 1) return res;
            bool v2 = data[0] == V2;
            int p = 1;
            int strokes;
            int points = 0;
            if (v2)
            {
                if (data.Length < 3) return res;
                strokes = data[1] | (data[2] << 8);
                p = 3;
            }
            else
            {
                strokes = data[0];
                // Counts above 12 are not valid version 1 data, so nothing is returned.
                if (strokes > 12) return res;
            }
            strokes = Math.Min(strokes, GuardStrokes);
            for (int i = 0; i < strokes; i++)
            {
                int n;
                if (v2)
                {
                    if (p + 2 > data.Length) break;
                    n = data[p] | (data[p + 1] << 8); p += 2;
                }
                else
                {
                    if (p >= data.Length) break;
                    n = data[p++];
                }
                // Reading stops at a stroke with fewer than two points, a body that would run past
                // the buffer, or a stroke that would exceed 40000 points in total; strokes already
                // read are still returned.
                if (n < 2 || p + n * 4 > data.Length || points + n > GuardPoints) break;
                var a = new float[n * 2];
                for (int k = 0; k < a.Length; k++)
                {
                    // The two bytes are reassembled as a signed value, then divided by 10000 and
                    // clamped again, so any stored short still lands within ±0.6.
                    short q = (short)(data[p] | (data[p + 1] << 8)); p += 2;
                    a[k] = Math.Max(-Limit, Math.Min(Limit, q / Scale));
                }
                res.Add(a); points += n;
            }
            return res;
        }

        public static bool Smoke()
        {
            bool ok = true;
            var raw = new List<float[]>();
            for (int sidx = 0; sidx < 60; sidx++)
            {
                float ox = (sidx % 10) * 0.05f - 0.25f, oy = (sidx / 10) * 0.05f - 0.15f;
                // Every third stroke is a two-point stroke 0.0004 long, above MinStroke, so all 60
                // survive Fit; the others are four-point zigzags.
                raw.Add(sidx % 3 == 0 ? new float[] { ox, oy, ox + 0.0004f, oy } : new float[] { ox, oy, ox + .02f, oy + .01f, ox + .03f, oy - .01f, ox + .05f, oy });
            }
            var t = Fit(raw, 100);
            ok &= t.Count == 60;
            var round = Unpack(Pack(raw, 100));
            ok &= round.Count == 60 && PointCount(round) <= PointCount(raw);
            var head = new List<float[]>();
            for (int sidx = 0; sidx < 20; sidx++)
            {
                var a = new float[100];
                // Twenty strokes of 50 points each, 1000 points in all, must pack into at most
                // 300.
                for (int j = 0; j < 50; j++) { a[2 * j] = j * 0.01f - 0.25f; a[2 * j + 1] = ((j * 7 + sidx) % 5) * 0.01f + sidx * 0.01f - .2f; }
                head.Add(a);
            }
            var many = Unpack(Pack(head, 300));
            ok &= many.Count == 20 && PointCount(many) <= 300;
            // The marker followed by a single byte is too short for the version 2 header and must
            // yield nothing.
            ok &= Unpack(Pack(new List<float[]>())).Count == 0 && Unpack(null).Count == 0 && Unpack(new byte[] { 0xFF, 5 }).Count == 0;
            // A hand-made version 1 buffer must read back as two strokes with five points in
            // total.
            var v1 = Unpack(new byte[] { 2, 3, 0, 0, 0, 0, 232, 3, 232, 3, 208, 7, 0, 0, 2, 244, 1, 244, 1, 12, 254, 12, 254 });
            ok &= v1.Count == 2 && PointCount(v1) == 5;
            return ok;
        }

        /// <summary>
        /// Counts points after a full Unpack, so truncated or malformed buffers count only the
        /// strokes read before the stop.
        /// </summary>
        public static int CountPoints(byte[] data) { return PointCount(Unpack(data)); }
    }
}
