using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czyste reguły szlaków kreślarskich — bez Unity i bez sieci.
    ///
    /// v5.13 ZMIANA KSZTAŁTU: grubość w pikselach EKRANU, zaokrąglenia poza
    /// odcinkiem, pasek kolorem zależnym od koloru szlaku (bez czarnego).
    ///
    /// v5.17 DOMYŚLNIE WĄSKIE I BEZ WYPEŁNIENIA: wielokąt z czterema
    /// dokładnie zamykającymi się punktami wygląda zamknięto i zalicza się
    /// jako obszar. Niekończący się rysunek dłońmi nie ma klasy punktów,
    /// więc wypełnia się tylko celowo oznaczona figura: flaga NoFill, której
    /// brak na starececie domyślnie daje wypełnienie jak dotąd.
    /// </summary>
    internal static class TrailRules
    {
        public const byte StyleSolid = 0;
        public const byte StyleDashed = 1;
        public const byte StyleDotted = 2;
        public const byte StyleArrow = 3;
        public const byte StyleCount = 4;

        // v5.37: były 3–48 i domyślnie 7. W tej skali pół piksela ekranu to
        // grubość 2, a 0,25 jeszcze 1.
        public const int WidthMinQ = 4;
        public const int WidthMaxQ = 16;
        public const int WidthDefaultQ = 5;   // 1,25 px

        public const byte FlagNoFill = 1;
        public const float ClosePx = 14f;
        public const float MinAreaM2 = 4f;
        public const float FillAlpha = 0.18f;
        public const int LabelMax = 24;
        public const int FillMaxPts = 256;
        internal static int FillBuilds;

        public const float SamplePx = 2f;
        public const float SimplifyPx = 0.35f;  // ekranu, niezależnie od powiększenia
        public const float ContinuePx = 12f;
        public const float EraserPx = 8f;
        public const float RenderMinStepPx = 1.5f;

        public const int SmoothIterations = 2;  // Chaikin, end-preserving
        public const float Quant = 2f;
        public const float WorldMax = 12000f;

        public const int MaxPoints = 2000;
        public const int MaxPerOwner = 400;
        public const int MaxTotal = 4000;
        public const int MaxRawPoints = 6000;
        public const float MinPieceLen = 0.6f;

        public const int FileMagic = 0x5A53524D; // 'M''R''S''Z'
        public const int FileVersion = 2;

        /// <summary>Grubość w pikselach ekranu.</summary>
        public static float WidthPx(int q) { return ClampWidth(q) / 4f; }

        public static byte ClampWidth(int q)
        {
            // Any q is clamped to 4–16, which is 1–4 px at q/4.
            int v = Math.Max(WidthMinQ, Math.Min(WidthMaxQ, q));
            return (byte)v;
        }

        /// <summary>
        /// Grubość obrysu po każdej stronie szlaku, liczona z jego grubości.
        /// </summary>
        public static float OutlinePad(float w)
        {
            // A 1 px line gets 0.55 px of outline on each side.
            return 0.3f * w + 0.25f;
        }

        public static string WidthLabel(int q)
        {
            float px = WidthPx(q);
            // A comma is used as the decimal mark regardless of culture: q 5 gives "1,25 px".
            string s = px.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            return s + " px";
        }

        // ---- wzorce linii, liczone Z GRUBOŚCI ----
        // v5.2 wiąże odstępy z grubością, dzięki czemu działa w dowolnej skali.

        public static float DashOn(float w) { return 4f * w + 4f; }
        public static float DashOff(float w) { return 2.5f * w + 3f; }
        public static float DotStep(float w) { return 3.0f * w + 3f; }
        public static float DotRadius(float w) { return 0.75f * w + 0.25f; }
        public static float ArrowLen(float w) { return 3.0f * w + 7f; }
        public static float ArrowHalf(float w) { return 1.6f * w + 3.5f; }

        /// <summary>
        /// Pole wielokąta ze znakiem (m²), wzorem sznurowadłowym na dokładnym
        /// ciągu punktów.
        /// </summary>
        public static float Area(IList<TrailPt> p)
        {
            if (p == null || p.Count < 3) return 0f;
            double a = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                a += (double)p[j].X * p[i].Z - (double)p[i].X * p[j].Z;
            return (float)(a * 0.5);
        }

        /// <summary>
        /// Czy ciąg jest zamknięty (ostatni punkt = pierwszy) i zamyka pole >= MinAreaM2.
        /// Ta funkcja w ogóle nie wie o NoFill: na czystej geometrii każdy uczestnik
        /// oceni kształt tak samo.
        /// </summary>
        public static bool IsClosed(IList<TrailPt> p)
        {
            if (p == null || p.Count < 4) return false;
            // Closure needs exact equality, not a tolerance, so every peer reaches the same
            // verdict on the same quantized points.
            if (p[0].X != p[p.Count - 1].X || p[0].Z != p[p.Count - 1].Z) return false;
            return Math.Abs(Area(p)) >= MinAreaM2;
        }

        /// <summary>
        /// Gdy koniec kreski leży blisko jej skwantowanego początku, a kreska jest
        /// dość długa, domyka ciąg dokładnie w punkcie startowym.
        /// </summary>
        public static bool TryClose(List<TrailPt> pts, TrailPt start, float tol, float totalLen)
        {
            if (pts == null || pts.Count < 2 || !(tol > 0f)) return false;
            TrailPt actualStart = Q(start);
            var end = pts[pts.Count - 1];
            if (Dist(end, actualStart) > tol) return false;
            // A short scribble that returns near its start does not close. With tol 14, the stroke
            // must be at least 56 long.
            if (totalLen < 4 * tol) return false;
            // When the end already quantizes to the start, it is replaced by the exact start point
            // instead of adding a near-duplicate. Either way the last point equals the first
            // exactly, which IsClosed requires.
            if (Q(end).X != actualStart.X || Q(end).Z != actualStart.Z) pts.Add(actualStart);
            else pts[pts.Count - 1] = actualStart;
            return true;
        }

        /// <summary>
        /// Geometryczny środek ciężkości zamkniętego wielokąta; przy zerowym polu
        /// średnia punktów.
        /// </summary>
        public static TrailPt Centroid(IList<TrailPt> p)
        {
            if (p == null || p.Count == 0) return new TrailPt(0, 0);
            // a accumulates 2A. cx and cz accumulate 6A·C, so dividing by 3a gives the centroid.
            double a = 0, cx = 0, cz = 0; // ×2A i ×6A
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                double cr = (double)p[j].X * p[i].Z - (double)p[i].X * p[j].Z;
                a += cr;
                cx += (p[j].X + p[i].X) * cr;
                cz += (p[j].Z + p[i].Z) * cr;
            }
            // A zero-area loop, such as a line traced back and forth, would divide by zero. The
            // mean of the points is used instead.
            if (Math.Abs(a) < 1e-6)
            {
                double sx = 0, sz = 0;
                foreach (var q in p) { sx += q.X; sz += q.Z; }
                return new TrailPt((float)(sx / p.Count), (float)(sz / p.Count));
            }
            return new TrailPt((float)(cx / (3 * a)), (float)(cz / (3 * a)));
        }

        /// <summary>Reguła parzystości: czy punkt leży wewnątrz wielokąta.</summary>
        public static bool Inside(IList<TrailPt> p, float x, float z)
        {
            bool inn = false;
            if (p == null) return false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                // The straddle test guarantees p[j].Z != p[i].Z, so the division is never by zero.
                if ((p[i].Z > z) != (p[j].Z > z) &&
                    x < (p[j].X - p[i].X) * (z - p[i].Z) / (p[j].Z - p[i].Z) + p[i].X)
                    inn = !inn;
            }
            return inn;
        }

        /// <summary>
        /// Wyczyszczona etykieta. Pusty wynik niesie skasowanie. Znaki sterujące,
        /// nawiasy ostre i surogaty są odrzucane, ciągi białych znaków zlewane
        /// w jedną spację. v5.56: nadmiar kończy napis.
        /// </summary>
        public static string CleanLabel(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            bool spacePending = false;
            foreach (char ch in s)
            {
                if (ch < 32 || ch == '<' || ch == '>' || char.IsControl(ch) ||
                    char.IsSurrogate(ch)) continue;
                if (char.IsWhiteSpace(ch))
                {
                    // Leading whitespace is dropped and trailing whitespace is never appended,
                    // because a space is emitted only before the next visible char.
                    if (sb.Length > 0) spacePending = true;
                    continue;
                }
                if (spacePending) { sb.Append(' '); spacePending = false; }
                sb.Append(ch);
                // The length limit ends the label instead of skipping characters, so the text
                // after 24 characters is lost.
                if (sb.Length >= LabelMax) break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Właściciel zmienia etykietę swojego szlaku; administrator może ją
        /// tylko wyczyścić.
        /// </summary>
        public static bool CanLabel(long owner, long me, bool admin, string label)
        {
            // An administrator may pass only an empty label, which clears it.
            return CanEdit(owner, me) || (admin && string.IsNullOrEmpty(label));
        }

        /// <summary>
        /// Długość szlaku jako etykieta odległości w pełnych metrach.
        /// </summary>
        public static string LengthLabel(float m)
        {
            // NaN, infinity and negatives are shown as 0 m.
            float metric = Finite(m) ? Math.Max(0f, m) : 0f;
            return metric.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Ścina wielokąt na trójkąty przez obcinanie uszu. Punkty należą do
        /// siatki Q, więc wierzchołki mogą się stykać: kryterium zajętości
        /// obejmuje granicę samego ucha. Wejście jest najpierw upraszczane
        /// do budżetu FillMaxPts punktów.
        /// </summary>
        public static List<TrailPt> Triangulate(IList<TrailPt> loop)
        {
            var tri = new List<TrailPt>();
            if (loop == null || loop.Count < 4) return tri;
            float len = Length(loop);
            // The starting tolerance is at least 0.25 m and grows with the loop length. A 1200 m
            // loop starts at 2 m.
            float tol = Math.Max(0.25f, len / 600f);
            List<TrailPt> poly = Simplify(loop, tol);
            // FillMaxPts + 1 allows for the repeated closing point. The cap keeps ear clipping,
            // which is roughly cubic in point count, bounded.
            for (int r = 0; poly.Count > FillMaxPts + 1 && r < 20; r++)
            {
                tol *= 1.6f;
                poly = Simplify(loop, tol);
            }
            var pts = new List<TrailPt>(poly);
            if (pts.Count > 1 && pts[0].X == pts[pts.Count - 1].X &&
                pts[0].Z == pts[pts.Count - 1].Z)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return tri;
            // Orientacja przeciwna do ruchu wskazówek zegara.
            if (Area(pts) < 0) pts.Reverse();
            var idx = new List<int>(pts.Count);
            for (int i = 0; i < pts.Count; i++) idx.Add(i);

            int guard = 0;
            // The guard bounds the loop for self-intersecting input where no true ear exists.
            while (idx.Count > 3 && guard++ < 4 * pts.Count + WidthMaxQ)
            {
                int n = idx.Count;
                int found = -1;
                int fallback = -1;
                for (int k = 0; k < n && found < 0; k++)
                {
                    TrailPt a = pts[idx[(k + n - 1) % n]];
                    TrailPt b = pts[idx[k]];
                    TrailPt c = pts[idx[(k + 1) % n]];
                    if (Cross(a, b, c) <= 1e-7f) continue; // degenerate or reflex
                    // The first convex vertex is kept as a fallback. If no clean ear is found, it
                    // is clipped anyway, so progress never stalls.
                    if (fallback < 0) fallback = k;
                    bool ear = true;
                    for (int q = 0; q < n && ear; q++)
                    {
                        int j = idx[q];
                        // Vertices are compared by index, not position. Duplicate coordinates at
                        // other indices still count, and since InTri includes edges, a touching
                        // vertex blocks the ear.
                        if (j == idx[(k + n - 1) % n] || j == idx[k] || j == idx[(k + 1) % n])
                            continue;
                        if (InTri(pts[j], a, b, c)) ear = false;
                    }
                    if (ear) found = k;
                }
                int take = found >= 0 ? found : fallback;
                if (take < 0) break;
                tri.Add(pts[idx[(take + n - 1) % n]]);
                tri.Add(pts[idx[take]]);
                tri.Add(pts[idx[(take + 1) % n]]);
                idx.RemoveAt(take);
            }
            // The last three remaining indices form the final triangle.
            if (idx.Count == 3)
            {
                tri.Add(pts[idx[0]]);
                tri.Add(pts[idx[1]]);
                tri.Add(pts[idx[2]]);
            }
            return tri;
        }

        static float Cross(TrailPt a, TrailPt b, TrailPt c)
        {
            return (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);
        }

        static bool InTri(TrailPt p, TrailPt a, TrailPt b, TrailPt c)
        {
            float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            // The test is inclusive (>= 0), so points on an edge or corner count as inside; this
            // depends on counter-clockwise order.
            return d1 >= 0 && d2 >= 0 && d3 >= 0;
        }

        // ---- uprawnienia ----

        /// <summary>Usunąć może autor albo prowadzący.</summary>
        public static bool CanErase(long owner, long me, bool admin)
        {
            // Owner 0 means no profile, which nobody matches as owner; only an administrator can
            // erase such a trail.
            return admin || (owner != 0 && owner == me);
        }

        /// <summary>Edytować można tylko własny szlak.</summary>
        public static bool CanEdit(long owner, long me) { return owner != 0 && owner == me; }

        // ---- identyfikacja, w jednym miejscu ----

        /// <summary>
        /// Identyfikator nadawcy: id gracza peera, a gdy go brak — id gracza
        /// zapisane w ZDO postaci.
        /// </summary>
        public static long SenderPlayerId(long peerPlayerId, long characterZdoPlayerId)
        {
            // 0 from both sources yields 0, which CanEdit and CanErase never treat as an owner.
            return peerPlayerId != 0 ? peerPlayerId : characterZdoPlayerId;
        }

        // ---- geometria ----

        public static TrailPt Q(TrailPt p)
        {
            // v5.27: punkty poza światem są przycinane do jego granic.
            return new TrailPt(QF(p.X), QF(p.Z));
        }

        static float QF(float v)
        {
            v = Math.Max(-WorldMax, Math.Min(WorldMax, v));
            // Values are clamped to ±WorldMax, then rounded to 1/Quant, which is 0.5 m: 3.3
            // becomes 3.5, and 20000 becomes 12000.
            return (float)Math.Round(v * Quant) / Quant;
        }

        public static float Dist(TrailPt a, TrailPt b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static float Length(IList<TrailPt> p)
        {
            float s = 0;
            for (int i = 1; i < p.Count; i++) s += Dist(p[i - 1], p[i]);
            return s;
        }

        /// <summary>Chaikin z zachowaniem końców: krótka kreska nie kurczy się i nie przesuwa z kursorem.</summary>
        public static List<TrailPt> Smooth(IList<TrailPt> pts, int it)
        {
            var cur = new List<TrailPt>(pts);
            // Two points or fewer are returned as a copy with no smoothing.
            for (int r = 0; r < it && cur.Count > 2; r++)
            {
                var next = new List<TrailPt>(cur.Count * 2);
                // The first and last points are copied unchanged, and the 1/4 cut is skipped on
                // the first segment and the 3/4 cut on the last. This keeps endpoints where they
                // were drawn. Each pass nearly doubles the point count.
                next.Add(cur[0]);
                for (int i = 0; i + 1 < cur.Count; i++)
                {
                    var p = cur[i];
                    var q = cur[i + 1];
                    if (i > 0)
                        next.Add(new TrailPt(0.75f * p.X + 0.25f * q.X, 0.75f * p.Z + 0.25f * q.Z));
                    if (i + 2 < cur.Count)
                        next.Add(new TrailPt(0.25f * p.X + 0.75f * q.X, 0.25f * p.Z + 0.75f * q.Z));
                }
                next.Add(cur[cur.Count - 1]);
                cur = next;
            }
            return cur;
        }

        static float SegDist(TrailPt p, TrailPt a, TrailPt b)
        {
            float vx = b.X - a.X, vz = b.Z - a.Z;
            float len2 = vx * vx + vz * vz;
            if (len2 < 1e-9f) return Dist(p, a);
            float t = ((p.X - a.X) * vx + (p.Z - a.Z) * vz) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return Dist(p, new TrailPt(a.X + vx * t, a.Z + vz * t));
        }

        /// <summary>
        /// Ramer–Douglas–Peucker, iteracyjnie. Kolejność wejścia jest zachowana,
        /// zostają punkty odległe o więcej niż tol metrów.
        /// </summary>
        public static List<TrailPt> Simplify(IList<TrailPt> pts, float tol)
        {
            int n = pts.Count;
            if (n <= 2) return new List<TrailPt>(pts);
            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;
            var stack = new Stack<int>();
            stack.Push(0);
            stack.Push(n - 1);
            while (stack.Count > 0)
            {
                int hi = stack.Pop();
                int lo = stack.Pop();
                float mx = -1;
                int split = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    float d = SegDist(pts[i], pts[lo], pts[hi]);
                    if (d > mx) { mx = d; split = i; }
                }
                // A split is taken only when the farthest point exceeds tol. Ranges with no inner
                // points leave split at -1 and end there.
                if (split > 0 && mx > tol)
                {
                    keep[split] = true;
                    stack.Push(lo);
                    stack.Push(split);
                    stack.Push(split);
                    stack.Push(hi);
                }
            }
            var outp = new List<TrailPt>();
            for (int i = 0; i < n; i++) if (keep[i]) outp.Add(pts[i]);
            return outp;
        }

        /// <summary>
        /// Upraszcza surową kreskę na nowo od zera, z tolerancją zależną od
        /// PRZYBLIŻENIA przy rysowaniu (SimplifyPx pikseli ekranu, co najmniej
        /// 0,25 m). Gdy punktów jest za dużo, tolerancja rośnie.
        /// </summary>
        public static List<TrailPt> Prepare(IList<TrailPt> raw, float worldPerPx)
        {
            var poly = new List<TrailPt>();
            if (raw == null || raw.Count < 2) return poly;
            // Od SUROWEGO wejścia, nie od upraszczanego wyniku.
            var sm = Smooth(raw, SmoothIterations);
            // A negative worldPerPx counts as zero, which leaves the floor of 0.25 m.
            float tol = Math.Max(0.25f, SimplifyPx * Math.Max(0, worldPerPx));
            var simplified = Simplify(sm, tol);
            int guard = 0;
            while (true)
            {
                poly = Dedup(simplified);
                // After 21 tries the tolerance is 1.6^21 ≈ 19 000 times the start; any remaining
                // excess is truncated.
                if (poly.Count <= MaxPoints || guard > 20) break;
                tol *= 1.6f;
                simplified = Simplify(sm, tol);
                guard++;
            }
            if (poly.Count > MaxPoints) poly = poly.GetRange(0, MaxPoints);
            return poly;
        }

        /// <summary>Kwantyzuje punkty i usuwa zdublowane sąsiednie.</summary>
        public static List<TrailPt> Dedup(IList<TrailPt> pts)
        {
            var outp = new List<TrailPt>(pts.Count);
            foreach (var p in pts)
            {
                var q = Q(p);
                if (outp.Count == 0 || outp[outp.Count - 1].X != q.X || outp[outp.Count - 1].Z != q.Z)
                    outp.Add(q);
            }
            return outp;
        }

        /// <summary>
        /// Dokleja skwantowane punkty do szlaku, pomijając punkt powtarzający
        /// poprzedni. Edytor i peer liczą to samo, więc ich zbiory punktów
        /// pozostają identyczne.
        /// </summary>
        public static List<TrailPt> Appended(IList<TrailPt> trail, IList<TrailPt> add)
        {
            var outp = new List<TrailPt>(trail);
            foreach (var p in add)
            {
                var q = Q(p);
                if (outp.Count == 0 || outp[outp.Count - 1].X != q.X || outp[outp.Count - 1].Z != q.Z)
                    outp.Add(q);
            }
            return outp;
        }

        /// <summary>
        /// Który koniec szlaku leży w promieniu r od punktu.
        /// Zwraca: 0 żaden, 1 koniec, 2 początek. Przy obu w zasięgu wygrywa
        /// koniec, o ile jest nie dalej niż początek.
        /// </summary>
        public static int NearEnd(IList<TrailPt> p, float x, float z, float r, out float d)
        {
            d = float.MaxValue;
            if (p == null || p.Count < 2) return 0;
            var c = new TrailPt(x, z);
            float de = Dist(p[p.Count - 1], c);
            float db = Dist(p[0], c);
            // A tie goes to the end, so extending a stroke is preferred to prepending.
            if (de <= r && de <= db) { d = de; return 1; }
            if (db <= r) { d = db; return 2; }
            return 0;
        }

        public static bool Hits(IList<TrailPt> p, float cx, float cz, float r)
        {
            if (p == null || p.Count == 0) return false;
            var c = new TrailPt(cx, cz);
            if (p.Count == 1) return Dist(p[0], c) <= r;
            for (int i = 1; i < p.Count; i++)
                if (SegDist(c, p[i - 1], p[i]) <= r) return true;
            return false;
        }

        /// <summary>
        /// Parametry przecięcia odcinka z okręgiem w [0,1]. v5.15: ciągłe,
        /// bez próbkowania.
        /// </summary>
        public static bool SegCircle(TrailPt a, TrailPt b, float cx, float cz, float r, out float t0, out float t1)
        {
            t0 = t1 = 0;
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float fx = a.X - cx, fz = a.Z - cz;
            float A = dx * dx + dz * dz;
            float B = 2 * (fx * dx + fz * dz);
            float C = fx * fx + fz * fz - r * r;
            // For a zero-length segment, the whole segment is inside if its point is inside. The
            // assignments inside the expression set t0 = 0 and t1 = 1.
            if (A < 1e-9f) return C <= 0 && (t0 = 0) == 0 && (t1 = 1) == 1;
            float disc = B * B - 4 * A * C;
            // A tangent hit (disc 0) does not cut the trail.
            if (disc <= 0) return false;
            float sq = (float)Math.Sqrt(disc);
            float u0 = (-B - sq) / (2 * A), u1 = (-B + sq) / (2 * A);
            // Both roots at or before the start, or at or after the end, mean the circle misses
            // this segment.
            if (u1 <= 0 || u0 >= 1) return false;
            t0 = Math.Max(0, u0);
            t1 = Math.Min(1, u1);
            return t1 > t0;
        }

        static TrailPt Lerp(TrailPt a, TrailPt b, float t)
        {
            return new TrailPt(a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// Wycina z szlaku część w okręgu gumki; szlak zostaje pocięty
        /// w miejscach przecięcia. Krótkie fragmenty odrzucane.
        /// </summary>
        public static List<List<TrailPt>> Erase(IList<TrailPt> p, float cx, float cz, float r, out bool changed)
        {
            changed = false;
            var pieces = new List<List<TrailPt>>();
            if (p == null || p.Count == 0) return pieces;
            var c = new TrailPt(cx, cz);
            var cur = new List<TrailPt>();

            void Flush()
            {
                var cl = Dedup(cur);
                // Pieces shorter than MinPieceLen, or with fewer than two points after quantizing,
                // are dropped.
                if (cl.Count >= 2 && Length(cl) >= MinPieceLen) pieces.Add(cl);
                cur = new List<TrailPt>();
            }

            // If the first point lies inside the circle, it marks a change even if no segment is
            // reported cut.
            if (Dist(p[0], c) > r) cur.Add(p[0]);
            else changed = true;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var a = p[i];
                var b = p[i + 1];
                if (!SegCircle(a, b, cx, cz, r, out float t0, out float t1))
                {
                    if (cur.Count == 0) cur.Add(a);
                    cur.Add(b);
                    continue;
                }
                changed = true;
                // The piece before the circle ends at the entry point, and the piece after starts
                // at the exit point.
                if (t0 > 0)
                {
                    if (cur.Count == 0) cur.Add(a);
                    cur.Add(Lerp(a, b, t0));
                }
                Flush();
                if (t1 < 1)
                {
                    cur.Add(Lerp(a, b, t1));
                    cur.Add(b);
                }
            }
            Flush();
            // When nothing was cut, the input is returned whole as one unquantized piece, not
            // rebuilt.
            if (!changed)
            {
                pieces.Clear();
                pieces.Add(new List<TrailPt>(p));
            }
            return pieces;
        }

        // ---- wire ----

        public static void WriteVar(BinaryWriter w, int v)
        {
            // Zigzag maps signed to unsigned so small negatives stay short: 0→0, -1→1, 1→2, -2→3.
            // Bytes are then written low 7 bits first, with the high bit set on every byte but the
            // last.
            uint z = (uint)((v << 1) ^ (v >> 31));
            while (z >= 0x80) { w.Write((byte)(z | 0x80)); z >>= 7; }
            w.Write((byte)z);
        }

        public static int ReadVar(BinaryReader r)
        {
            uint z = 0;
            int shift = 0;
            while (true)
            {
                byte b = r.ReadByte();
                z |= ((uint)(b & 0x7F)) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
                // At most five bytes are accepted (shifts 0, 7, 14, 21, 28); a sixth continuation
                // byte throws instead of shifting bits off a 32-bit value.
                if (shift > 28) throw new InvalidDataException("varint");
            }
            // This undoes the zigzag: z=3 gives (3>>1) ^ -1 = -2.
            return (int)((z >> 1) ^ -(int)(z & 1));
        }

        public static void WriteTrail(BinaryWriter w, TrailData t)
        {
            w.Write(t.Owner);
            w.Write(t.Id);
            w.Write(t.Style);
            w.Write(t.Color);
            w.Write(t.Width);
            w.Write(t.Rev);
            // At most MaxPoints points are written, and the written count matches exactly what
            // follows. Any extra points are silently dropped.
            int c = Math.Min(t.Pts.Count, MaxPoints);
            WriteVar(w, c);
            int px = 0, pz = 0;
            for (int i = 0; i < c; i++)
            {
                // Points are clamped and quantized again before writing, so a coordinate off the
                // 0.5 m grid or outside the world cannot leak through. With Quant 2, X=10.3 is
                // written as the integer 21.
                int ix = (int)Math.Round((double)(QF(t.Pts[i].X) * Quant));
                int iz = (int)Math.Round((double)(QF(t.Pts[i].Z) * Quant));
                // Each point after the first is written as a delta from the previous one, so
                // neighbouring points cost one or two bytes. The reader must add the deltas up in
                // the same order.
                WriteVar(w, ix - px);
                WriteVar(w, iz - pz);
                px = ix;
                pz = iz;
            }
            w.Write(t.Flags);
            w.Write(t.MetaRev);
            byte[] bl = Encoding.UTF8.GetBytes(CleanLabel(t.Label));
            // The label length goes out in a single byte, so at most 255 bytes are written.
            // CleanLabel already limits it to LabelMax characters, well under that even at 3 UTF-8
            // bytes per char.
            w.Write((byte)Math.Min(bl.Length, 255));
            w.Write(bl, 0, Math.Min(bl.Length, 255));
        }

        public static TrailData ReadTrail(BinaryReader r)
        {
            return ReadTrail(r, FileVersion);
        }

        public static TrailData ReadTrail(BinaryReader r, int ver)
        {
            var t = new TrailData();
            t.Owner = r.ReadInt64();
            t.Id = r.ReadUInt32();
            t.Style = r.ReadByte();
            t.Color = r.ReadByte();
            t.Width = r.ReadByte();
            t.Rev = r.ReadUInt16();
            int c = ReadVar(r);
            // A negative count or one above MaxPoints throws before any allocation. This bounds
            // how much a hostile or corrupt message can make the reader do.
            if (c < 0 || c > MaxPoints) throw new InvalidDataException("punkty " + c);
            int px = 0, pz = 0;
            for (int i = 0; i < c; i++)
            {
                px += ReadVar(r);
                pz += ReadVar(r);
                t.Pts.Add(new TrailPt(px / (float)Quant, pz / (float)Quant));
            }
            // Style, colour and width are clamped after reading, so a value out of range from the
            // wire can never index past StyleNames or Colors.
            t.Style = (byte)Math.Min(t.Style, StyleArrow);
            t.Color = (byte)Math.Min(t.Color, Colors.Length - 1);
            t.Width = ClampWidth(t.Width);
            // Version 1 records end after the points, so flags, MetaRev and label are read only
            // from version 2 on. Reading a v1 record as v2 would consume the next trail's bytes.
            if (ver >= 2)
            {
                // Z flag zachowywana jest tylko znana flaga NoFill.
                t.Flags = (byte)(r.ReadByte() & 0x01);
                t.MetaRev = r.ReadUInt16();
                int ll = r.ReadByte();
                var bl = r.ReadBytes(ll);
                // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short
                // read has to be caught here.
                if (bl.Length != ll) throw new EndOfStreamException("nazwa");
                // The label is cleaned again on read, so nothing read from the wire bypasses the
                // character rules.
                t.Label = CleanLabel(Encoding.UTF8.GetString(bl));
            }
            return t;
        }

        public static byte[] One(TrailData t)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
                WriteTrail(w, t);
            return ms.ToArray();
        }

        public static TrailData One(byte[] b)
        {
            using (var r = new BinaryReader(new MemoryStream(b)))
                return ReadTrail(r);
        }

        // ---- plik świata ----

        public static byte[] EncodeFile(long worldUid, IEnumerable<TrailData> trails)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The sequence is copied first so the count written matches the trails that
                // follow, even for a lazy enumerable.
                var l = new List<TrailData>(trails);
                w.Write(FileMagic);
                w.Write(FileVersion);
                w.Write(worldUid);
                w.Write(l.Count);
                foreach (var t in l) WriteTrail(w, t);
            }
            return ms.ToArray();
        }

        public static List<TrailData> DecodeFile(byte[] b, out long worldUid)
        {
            worldUid = 0;
            var outp = new List<TrailData>();
            using (var r = new BinaryReader(new MemoryStream(b)))
            {
                if (r.ReadInt32() != FileMagic) throw new InvalidDataException("to nie plik szlaków");
                int ver = r.ReadInt32();
                // v5.17: starszy plik czytany bez błędu. Nowszy: odrzucony,
                // nie uszkodzony po cichu.
                if (ver != 1 && ver != FileVersion) throw new InvalidDataException("wersja " + ver);
                worldUid = r.ReadInt64();
                int c = r.ReadInt32();
                // Up to twice MaxTotal trails are allowed, to bound the loop on a corrupt count.
                if (c < 0 || c > MaxTotal * 2) throw new InvalidDataException("liczba " + c);
                for (int i = 0; i < c; i++) outp.Add(ReadTrail(r, ver));
            }
            return outp;
        }

        // ---- autotest ----

        internal static bool SelfTest574(out string det)
        {
            var store = new TrailStore();
            var rnd = new Random(574);
            var pts = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(10, 0), new TrailPt(20, 5) };
            long ded = SenderPlayerId(0L, 2921136457L);        // dedykowany: ZDO gracza
            long host = SenderPlayerId(77L, 2921136457L);      // gospodarz: id peera
            long none = SenderPlayerId(0L, 0L);                // brak profilu
            bool ok = ded == 2921136457L && host == 77L && none == 0L;
            ok &= store.Add(ded, 5, 0, 0, 5, pts, rnd).Count == 1
                  && store.All.ContainsKey(new TrailKey(2921136457L, 5));
            ok &= store.Add(none, 6, 0, 0, 5, pts, rnd).Count == 0;
            ok &= store.Undo(ded, new TrailKey(2921136457L, 5), 3, 0, 0).Count == 1
                  && store.All.Count == 0;
            det = "dedykowany " + ded + ", gospodarz " + host + ", brak " + none
                + ", kreska przyjęta i cofnięta";
            return ok;
        }

        internal static bool SelfTest562(out string det)
        {
            det = "";
            bool ok = true;

            // domyślnie 1,25 px, zakres 1–4 px
            ok &= WidthPx(WidthDefaultQ) < 2f &&
                  WidthPx(WidthMinQ) <= 1f && WidthPx(WidthMaxQ) >= 3.9f &&
                  ClampWidth(0) == WidthMinQ && ClampWidth(99) == WidthMaxQ;
            // obrys liczony z grubości
            ok &= OutlinePad(1f) < OutlinePad(2f) &&
                  OutlinePad(1f) + OutlinePad(1f) + 1f < 2.5f &&
                  WidthLabel(5) == "1,25 px";
            ok &= Colors.Length == 6 && ColorNames.Length == 6 && StyleNames.Length == 4;

            // cięcie: kreska 100 m przez kółko o promieniu 5 m → dwa odcinki z przerwą
            var bar = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(100, 0) };
            var pc = Erase(bar, 50, 0, 5, out bool ch);
            ok &= ch && pc.Count == 2
                  && Math.Abs(pc[0][pc[0].Count - 1].X - 45f) < MinPieceLen
                  && Math.Abs(pc[1][0].X - 55f) < TrailRules.MinPieceLen;
            // gumka obok kreski: nic się nie zmienia
            var miss = Erase(bar, 50, 20, 5, out bool ch2);
            ok &= !ch2 && miss.Count == 1 && miss[0].Count == 2;

            float dEnd;
            ok &= NearEnd(bar, 101f, 0f, 3f, out dEnd) == 1
               && NearEnd(bar, -1f, 0f, 3f, out dEnd) == 2
               && NearEnd(bar, 50f, 0f, 3f, out dEnd) == 0;

            // prepare: falista kreska z 201 punktów, nie za wiele węzłów
            var wiggly = new List<TrailPt>();
            for (int i = 0; i <= 200; i++) wiggly.Add(new TrailPt(i, (float)Math.Sin(i * 0.05) * 10));
            var sm = Prepare(wiggly, 1f);
            ok &= sm.Count >= 10 && sm.Count < 150 && sm[0].X == 0 && sm[sm.Count - 1].X == 200;

            // wire: zapis i odczyt bez utraty atrybutów i punktów
            var t = new TrailData { Owner = -123456789012L, Id = 77, Style = StyleDotted, Color = 3, Width = 6, Pts = sm };
            var back = One(One(t));
            ok &= back.Owner == t.Owner && back.Id == 77 && back.Pts.Count == sm.Count && back.Width == 6;

            // uprawnienia w jednym miejscu
            ok &= CanErase(5, 5, false) && !CanErase(5, 6, false) && CanErase(5, 6, true)
                  && !CanEdit(0, 0);

            det = "grubość " + WidthLabel(WidthMinQ) + "–" + WidthLabel(WidthMaxQ) +
                  ", domyślnie " + WidthLabel(WidthDefaultQ) + "; kreska 201→" + sm.Count +
                  " pkt, " + One(t).Length + " B";
            return ok;
        }

        public static readonly string[] StyleNames = { "Ciągła", "Kreskowana", "Kropkowana", "Strzałka" };
        public static readonly string[] ColorNames = { "Złoty", "Czerwony", "Zielony", "Niebieski", "Fioletowy", "Biały" };
        public static readonly float[][] Colors =
        {
            new float[] { 0.86f, 0.72f, 0.42f, 1f }, // złoty
            new float[] { 0.84f, 0.28f, 0.24f, 1f }, // czerwony
            new float[] { 0.47f, 0.78f, 0.38f, 1f }, // zielony
            new float[] { 0.35f, 0.59f, 0.90f, 1f }, // niebieski
            new float[] { 0.67f, 0.43f, 0.86f, 1f }, // fioletowy
            new float[] { 0.93f, 0.93f, 0.89f, 1f }, // biały
        };

        // v5.13: obrys ciemnobrązowy, nie czysto czarny
        public static readonly float[] OutlineColor = { 0.07f, 0.055f, 0.04f, 0.85f };
    }
}
