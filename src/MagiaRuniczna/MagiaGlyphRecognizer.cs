/*
 * Recognizes a rune drawn as a list of points tagged with stroke indices, returning the best and
 * second-best ids, their distances, the margin between them and an acceptance flag. Each stroke is
 * scaled into a unit box, simplified to straight segments and merged where segments retrace or
 * touch and run parallel; the segment endpoints are then resampled to N points, normalized, given
 * a direction angle each, and matched against every registered template with a greedy point-cloud
 * distance, penalized by any difference in segment count. EnsureDefaults registers the templates
 * lazily into a shared static list, from RuneShapes, the bind variants and the generated Pertho
 * variants. RecognizeCloud folds in the Pertho extra templates and the pair rules for easily
 * confused runes, and Recognize then passes the result through Arbiter548, whose geometric rules
 * can replace or confirm the winner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
namespace MagiaRuniczna
{
    // Rozpoznawanie runy narysowanej przez gracza: uderzenia upraszczane do odcinków,
    // chmura punktów (z kątem kierunku przy każdym punkcie) porównywana ze wzorcami,
    // a pary łatwe do pomylenia rozstrzygają reguły budowy znaku.
    public static class MagiaGlyphRecognizer
    {
        /// <summary>
        /// Number of points in every resampled cloud; CloudMatch starts its greedy pass every
        /// floor(sqrt(48)) = 6 points, giving 8 starts in each direction.
        /// </summary>
        public const int N = 48;
        public const float HarnessAccuracyPct = 98.8f;

        /// <summary>
        /// Input and template point; S groups points into strokes or segments so resampling never
        /// walks across a gap, and A holds an undirected direction in [0, π) once Normalize has
        /// run.
        /// </summary>
        public struct Pt
        {
            public float X, Y;
            public int S; // indeks segmentu wejściowego (uderzenia)
            public float A;  // kąt kierunku w przepróbkowaniu
            public Pt(float x, float y, int s) { X = x; Y = y; S = s; A = 0f; }
        }

        /// <summary>
        /// Registered model: Points is the normalized N-point cloud, Segments the count
        /// StrokeSegments produced (used by the segment penalty), and Extra marks Pertho variants,
        /// which are scored apart from the per-id best distances.
        /// </summary>
        public sealed class Template
        {
            public int Id;
            public string Name;
            public Pt[] Points;
            public int Segments;
            public bool Extra;
        }

        /// <summary>
        /// Straight segment from A to B in the unit box used by StrokeSegments; Len is recomputed
        /// on every access.
        /// </summary>
        sealed class Seg
        {
            public float AX, AY, BX, BY;
            public Seg(float ax, float ay, float bx, float by) { AX = ax; AY = ay; BX = bx; BY = by; }
            public float Len { get { return (float)Math.Sqrt((BX - AX) * (BX - AX) + (BY - AY) * (BY - AY)); } }
        }

        /// <summary>
        /// Source shape: each inner array of Strokes is one stroke given as consecutive x,y pairs.
        /// </summary>
        public struct Shape
        {
            public int Id;
            public string Name;
            public float[][] Strokes;
            public Shape(int id, string name, params float[][] s) { Id = id; Name = name; Strokes = s; }
        }

        /// <summary>
        /// Id and SecondId are -1 when nothing matched; Margin is SecondDistance divided by
        /// Distance, Ok is the acceptance decision, and Pair is set whenever a pair rule or an
        /// Arbiter548 rule changed or confirmed the winner.
        /// </summary>
        public struct Result
        {
            public int Id;
            public string Name;
            public float Distance;
            public float Margin;
            public bool Ok;
            public int SecondId;
            public int Segments;
            public float SecondDistance;
            public bool Pair;
        }

        /// <summary>
        /// Ids are indexes into Names (for example Names[9] is "Raidho" and Names[23] is "Pertho");
        /// ids from 24 up are bind shapes taken from MagiaRuneGlyphTable.
        /// </summary>
        public const int RaidhoId = 9, FehuId = 10, WunjoId = 1, AnsuzId = 12, LaguzId = 18,
                         ThurisazId = 16;
        public const int EihwazId = 7, TiwazId = 11, NaudizId = 17, UruzId = 15, DagazId = 20, MannazId = 14, EhwazId = 22;
        public const int BerkanoId = 4;
        public const int PerthoId = 23;

        // Progi przyjęcia rozpoznania: znak musi trafić w swój wzorzec wyraźnie
        // lepiej niż w drugi najbliższy, inaczej nie wiadomo, co właściwie narysowano.
        public static float MaxDistance = 2.9f;
        /// <summary>
        /// Example: d1 = 2.0 and d2 = 2.1 give a margin of 1.05, which passes 1.03, and 2.0 is
        /// within MaxDistance, so the result is Ok.
        /// </summary>
        public static float MinMargin = 1.03f;
        /// <summary>
        /// Looser path: a best distance of 3.5 exceeds MaxDistance but is still accepted when the
        /// margin reaches LooseMargin (1.2), for example with d2 = 4.3.
        /// </summary>
        public static float LooseDistance = 4.3f;
        public static float LooseMargin = 1.2f;

        /// <summary>
        /// Enables the Extra Pertho templates in RecognizeCloud; when false they are skipped
        /// entirely and the extra distance stays at float.MaxValue.
        /// </summary>
        public static bool PerthoTolerance = true;
        /// <summary>
        /// Weight applied to the extra Pertho distance before it may displace a winner other than
        /// Raidho; being above 1, the extra match must beat that winner by 15%.
        /// </summary>
        public static float PerthoExtraWeight = 1.15f;
        /// <summary>
        /// Extra Pertho distances above this value are ignored, whatever the winner.
        /// </summary>
        public static float PerthoExtraMax = 3.2f;
        /// <summary>
        /// Weight below 1 used instead of PerthoExtraWeight when the current winner is Raidho, so
        /// Pertho takes over from Raidho more readily.
        /// </summary>
        public static float RaidhoTakeWeight = 0.9090909f;

        /// <summary>
        /// Shared template list filled by EnsureDefaults; PairRules clears it under a lock, but
        /// Register and the readers do not lock.
        /// </summary>
        static readonly List<Template> s_templates = new List<Template>();
        /// <summary>
        /// Set before registration starts, so a second EnsureDefaults call during filling returns
        /// immediately.
        /// </summary>
        static bool s_defaults;
        /// <summary>
        /// Written by Pair(List&lt;Seg&gt;) and read by SameGroup; a Pair call must come first on
        /// the same thread for SameGroup to see the current drawing.
        /// </summary>
        [ThreadStatic] static bool s_wunjoClosed;
        static bool s_pairRules = true;
        /// <summary>
        /// A rule-chosen rune replaces the cloud winner only if its distance is at most PairSpan
        /// times the winner's.
        /// </summary>
        public static float PairSpan = 2.2f;
        /// <summary>
        /// Non-stem segments shorter than this (in unit-box units) are not treated as arms by Pair.
        /// </summary>
        public static float PairMinArm = 0.11f;

        /// <summary>
        /// Distance multiplier per segment of difference: a 3-segment drawing against a 4-segment
        /// template is scaled by 1 + 0.6 × 1 = 1.6.
        /// </summary>
        public static float SegmentPenalty = 0.6f;
        /// <summary>
        /// Fraction of the drawing's larger side used as the simplification tolerance, the minimum
        /// kept segment length, and the merge distance in StrokeSegments.
        /// </summary>
        public static float SegmentTolerance = 0.07f;
        /// <summary>
        /// Angle in radians; cos(0.35) ≈ 0.94, so segments within about 20 degrees of each other,
        /// in either direction, count as parallel.
        /// </summary>
        public static float SegmentParallel = 0.35f;
        /// <summary>
        /// Scales the direction-angle difference inside DistA; zero makes matching purely
        /// positional. SetAngleWeightFromEnv can override it.
        /// </summary>
        public static float AngleWeight = 0.3f;

        /// <summary>
        /// Gate for the Arbiter548 pass in Recognize.
        /// </summary>
        static bool s_rules548 = true;
        /// <summary>
        /// Bits tested by Arbiter548: 1 Laguz/Naudiz crossing, 2 Eihwaz/Tiwaz/Thurisaz against
        /// Pair, 8 Raidho/Berkano leg, 16 Uruz/Ansuz, 32 Dagaz/Mannaz, 64 Ansuz/Thurisaz.
        /// </summary>
        public static int ArbMask = 127;
        /// <summary>
        /// CrossRule picks Naudiz when the crossing lies at least this fraction of both segments
        /// away from their ends.
        /// </summary>
        public static float CrossNaudiz = 0.15f;
        /// <summary>
        /// CrossRule picks Laguz when the crossing lies within this fraction of an end on both
        /// segments, that is, they meet at a corner.
        /// </summary>
        public static float CrossLaguz = 0.05f;
        public static float ArbSpan = 2.2f;
        /// <summary>
        /// Tighter span used when the crossing rule proposes Laguz, so Laguz must be nearly as
        /// close as the current winner.
        /// </summary>
        public static float LaguzSpan = 1.05f;
        /// <summary>
        /// UruzLegRule872: right-edge ink covering at least half of the height rows means Uruz;
        /// AnsuzRightCover is the ceiling for Ansuz.
        /// </summary>
        public static float UruzRightCover = 0.5f;
        public static float AnsuzRightCover = 0.3f;
        /// <summary>
        /// CrossHeightRule872 thresholds on the relative crossing height: at or below BelowDagaz
        /// gives Dagaz, at or above BelowMannaz gives Mannaz.
        /// </summary>
        public static float BelowDagaz = 0.55f;
        public static float BelowMannaz = 0.75f;
        /// <summary>
        /// LegRule measures leg reach only in this band of height next to the smallest Y, where the
        /// leg ends in the shapes LegSelfTest draws.
        /// </summary>
        public static float LegBand = 0.1f;
        public static float LegRaidho = 0.6f;
        public static float LegBerkano = 0.42f;
        /// <summary>
        /// FootRule871 ignores points in this left fraction of the width, treating them as the
        /// stem.
        /// </summary>
        public static float FootStem = 0.22f;
        public static float FootRaidhoDrop = 0.07f;
        public static float FootBerkanoDrop = 0.12f;
        /// <summary>
        /// FootRule871 needs ink reaching at least this fraction of the width in the lower half
        /// before it decides.
        /// </summary>
        public static float FootMinReach = 0.4f;

        /// <summary>
        /// Counters incremented by ArbPair872 and FootRule871 each time their rule produces a
        /// decision.
        /// </summary>
        internal static int Arb872Hits;
        internal static int Foot871Hits;

        /// <summary>
        /// The three Pertho grids are combined in full by PerthoVariants, giving 4 × 3 × 3 = 36
        /// extra templates.
        /// </summary>
        static readonly float[] PerthoWidths = { 0.30f, 0.45f, 0.65f, 0.90f };
        static readonly float[] PerthoVertex = { 0.45f, 0.7f, 0.95f };
        static readonly float[] PerthoDepth = { 0.18f, 0.30f, 0.42f };

        public static readonly string[] Names = { "Sowilo", "Wunjo", "Hagalaz", "Othala", "Berkano", "Isaz", "Jeran", "Eihwaz", "Kenaz", "Raidho", "Fehu", "Tiwaz", "Ansuz", "Algiz", "Mannaz", "Uruz", "Thurisaz", "Naudiz", "Laguz", "Ingwaz", "Dagaz", "Gebo", "Ehwaz", "Pertho" };
        /// <summary>
        /// Built once at type initialization; each rune appears several times at different
        /// horizontal scales, grouped contiguously by id.
        /// </summary>
        public static readonly Shape[] RuneShapes = BuildShapes();

        /// <summary>
        /// Example: extra 2.0 against Raidho at 1.9 gives 2.0 × 0.909 ≈ 1.82 &lt; 1.9, so Pertho
        /// takes over; against Fehu at 2.2 it gives 2.3, so Fehu stays.
        /// </summary>
        internal static float TakeWeight(int winner)
        {
            return winner == RaidhoId ? RaidhoTakeWeight : PerthoExtraWeight;
        }

        /// <summary>
        /// Returns the live list itself, so callers see and can change the registered templates.
        /// </summary>
        public static IList<Template> Templates { get { return s_templates; } }

        /// <summary>
        /// Counts every id present, the extra Pertho templates included, so scaled duplicates count
        /// once.
        /// </summary>
        public static int DistinctIds
        {
            get
            {
                var h = new HashSet<int>();
                foreach (Template t in s_templates) h.Add(t.Id);
                return h.Count;
            }
        }

        /// <summary>
        /// Template points pass through the same StrokeSegments, SegmentInk and Normalize steps as
        /// drawn input, so both are compared as endpoint clouds; a trailing unpaired value in a
        /// stroke array is skipped.
        /// </summary>
        public static void Register(int id, string name, float[][] strokes)
        {
            var model = new List<Pt>();
            for (int d = 0; d < strokes.Length; ++d)
                for (int i = 0; i + 1 < strokes[d].Length; i += 2)
                    model.Add(new Pt(strokes[d][i], strokes[d][i + 1], d));
            List<Seg> segs = StrokeSegments(model);
            s_templates.Add(new Template { Id = id, Name = name, Points = Normalize(SegmentInk(segs)), Segments = segs.Count });
        }

        /// <summary>
        /// Marks as Extra every template Register appended, found by the list length before the
        /// call.
        /// </summary>
        public static void RegisterExtra(int id, string name, float[][] strokes)
        {
            int from = s_templates.Count;
            Register(id, name, strokes);
            for (int i = from; i < s_templates.Count; i++) s_templates[i].Extra = true;
        }

        public static Result Recognize(List<Pt> raw)
        {
            return Recognize(raw, true);
        }

        /// <summary>
        /// With withBinds false, templates with ids 24 and above are ignored during cloud matching.
        /// </summary>
        public static Result Recognize(List<Pt> raw, bool withBinds)
        {
            Result r = RecognizeCloud(raw, withBinds);
            return s_rules548 ? Arbiter548(raw, r) : r;
        }

        /// <summary>
        /// Matches the drawing against all templates, keeps each id's best distance, then lets the
        /// Pertho extras and the pair rules adjust the top two before computing the margin and the
        /// acceptance flag.
        /// </summary>
        static Result RecognizeCloud(List<Pt> raw, bool withBinds)
        {
            EnsureDefaults();
            // Defaults returned for unusable input: no id, infinite distance, zero margin and Ok
            // false.
            var res = new Result { Id = -1, SecondId = -1, Distance = float.MaxValue, Margin = 0f };
            if (raw == null || raw.Count < 2) return res;
            List<Seg> segs = StrokeSegments(raw);
            // Empty when every point coincides or every simplified piece is shorter than
            // SegmentTolerance.
            if (segs.Count == 0) return res;
            int segCount = segs.Count;
            Pt[] cand = Normalize(SegmentInk(segs));

            // Each rune is registered at several scales; best keeps only the minimum distance per
            // id, so scaled copies never compete with each other as runner-up.
            var best = new Dictionary<int, float>();
            var names = new Dictionary<int, string>();
            float extra = float.MaxValue;
            foreach (Template t in s_templates)
            {
                if (t.Extra && !PerthoTolerance) continue;
                if (!withBinds && t.Id >= 24) continue;
                float d = CloudMatch(cand, t.Points) * (1f + SegmentPenalty * Math.Abs(segCount - t.Segments));
                if (t.Extra)
                {
                    if (d < extra) extra = d;
                }
                else
                {
                    float prev;
                    if (!best.TryGetValue(t.Id, out prev) || d < prev) { best[t.Id] = d; names[t.Id] = t.Name; }
                }
            }

            // Single pass that keeps the two smallest per-id distances, demoting the old best to
            // second whenever a new best appears.
            float d1 = float.MaxValue, d2 = float.MaxValue;
            int id1 = -1, id2 = -1;
            foreach (KeyValuePair<int, float> kv in best)
            {
                if (kv.Value < d1) { d2 = d1; id2 = id1; d1 = kv.Value; id1 = kv.Key; }
                else if (kv.Value < d2) { d2 = kv.Value; id2 = kv.Key; }
            }

            // If Pertho already won, a better extra distance only lowers d1; otherwise a weighted
            // extra distance below d1 makes Pertho the winner and pushes the previous winner to
            // second.
            if (PerthoTolerance && extra <= PerthoExtraMax)
            {
                if (id1 == PerthoId)
                {
                    if (extra < d1) d1 = extra;
                }
                else if (extra * TakeWeight(id1) < d1)
                {
                    d2 = d1; id2 = id1; d1 = extra; id1 = PerthoId;
                    names[PerthoId] = "Pertho";
                }
            }

            // Pair rules run only when the winner is Fehu, Wunjo, Ansuz or Laguz; segments are
            // rebuilt with the collinear merge test so Pair sees whole strokes.
            bool pair = false;
            if (PairRules && id1 >= 0 && InPair(id1))
            {
                List<Seg> joined = StrokeSegments(raw, true);
                int ruled = Pair(joined);
                float dr = float.MaxValue;
                // If the ruled id matched poorly but collinear merging changed the segment count,
                // both ids are rescored on the merged cloud. Example: d1 = 1.0, dr = 3.0, dRuled =
                // 1.5, dWon = 1.2 gives dr = min(3.0, max(1.5, 1.0)) = 1.5, within 2.2, so the
                // switch below happens.
                if (ruled >= 0 && ruled != id1 && SameGroup(ruled, id1) && best.TryGetValue(ruled, out dr) && dr > d1 * PairSpan && joined.Count != segCount)
                {
                    Pt[] alt = Normalize(SegmentInk(joined));
                    float dRuled = BestOf(ruled, alt, joined.Count, withBinds);
                    float dWon = BestOf(id1, alt, joined.Count, withBinds);
                    if (dRuled <= dWon * PairSpan) dr = Math.Min(dr, Math.Max(dRuled, d1));
                }
                // The ruled id wins with its distance, and the runner-up becomes the best
                // remaining id other than both, so the old winner no longer suppresses the margin.
                if (ruled >= 0 && ruled != id1 && SameGroup(ruled, id1) && dr <= d1 * PairSpan)
                {
                    float rest = float.MaxValue;
                    int restId = -1;
                    // Runner-up search excludes both the new winner and the displaced one; a
                    // qualifying Pertho extra distance can still fill that place.
                    foreach (KeyValuePair<int, float> kv in best)
                        if (kv.Key != id1 && kv.Key != ruled && kv.Value < rest) { rest = kv.Value; restId = kv.Key; }
                    if (PerthoTolerance && extra <= PerthoExtraMax && PerthoId != id1 && PerthoId != ruled && extra < rest) { rest = extra; restId = PerthoId; }
                    id1 = ruled; d1 = dr; id2 = restId; d2 = rest;
                    pair = true;
                }
                else if (ruled == id1 && id2 >= 0 && SameGroup(id2, id1))
                {
                    float rest = float.MaxValue;
                    int restId = -1;
                    foreach (KeyValuePair<int, float> kv in best)
                        if (kv.Key != id1 && kv.Key != id2 && kv.Value < rest) { rest = kv.Value; restId = kv.Key; }
                    if (PerthoTolerance && extra <= PerthoExtraMax && PerthoId != id1 && PerthoId != id2 && extra < rest) { rest = extra; restId = PerthoId; }
                    id2 = restId; d2 = rest;
                    pair = true;
                }
            }

            res.Id = id1;
            res.SecondId = id2;
            res.Distance = d1;
            res.SecondDistance = d2;
            res.Segments = segCount;
            // names holds the template name for every id in best, and Pertho's name is added
            // whenever the extra path promotes it.
            res.Name = id1 >= 0 ? names[id1] : null;
            // A near-zero best distance gives a fixed margin of 99 rather than a division blow-up.
            res.Margin = d1 > 1e-4f ? d2 / d1 : 99f;
            res.Pair = pair;
            // Accepted only with a winner and the minimum margin, plus either a strict distance or
            // the loose distance backed by the larger loose margin.
            res.Ok = id1 >= 0 && res.Margin >= MinMargin && (d1 <= MaxDistance || d1 <= LooseDistance && res.Margin >= LooseMargin);
            return res;
        }

        /// <summary>
        /// Best distance of the drawing to the non-extra templates of one id, bind ids included;
        /// float.MaxValue for unusable input.
        /// </summary>
        internal static float DistanceTo(List<Pt> raw, int id)
        {
            EnsureDefaults();
            if (raw == null || raw.Count < 2) return float.MaxValue;
            List<Seg> segs = StrokeSegments(raw);
            if (segs.Count == 0) return float.MaxValue;
            return BestOf(id, Normalize(SegmentInk(segs)), segs.Count, true);
        }

        /// <summary>
        /// Exposes the merged segments as {ax, ay, bx, by} arrays in unit-box coordinates.
        /// </summary>
        internal static List<float[]> SegmentsOf(List<Pt> raw, bool collinear)
        {
            var o = new List<float[]>();
            if (raw == null || raw.Count < 2) return o;
            foreach (Seg s in StrokeSegments(raw, collinear)) o.Add(new[] { s.AX, s.AY, s.BX, s.BY });
            return o;
        }

        /// <summary>
        /// Same scoring as RecognizeCloud restricted to one id's non-extra templates;
        /// float.MaxValue when that id has none.
        /// </summary>
        static float BestOf(int id, Pt[] cand, int segs, bool withBinds)
        {
            float best = float.MaxValue;
            foreach (Template t in s_templates)
            {
                if (t.Id != id || t.Extra) continue;
                float d = CloudMatch(cand, t.Points) * (1f + SegmentPenalty * Math.Abs(segs - t.Segments));
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Changing the value clears the templates and the defaults flag so the next EnsureDefaults
        /// call rebuilds them; setting the current value does nothing.
        /// </summary>
        public static bool PairRules
        {
            get { return s_pairRules; }
            set {
                if (s_pairRules == value) return;
                s_pairRules = value;
                lock (s_templates) { s_templates.Clear(); s_defaults = false; }
            }
        }

        /// <summary>
        /// Maps Fehu to Wunjo, Ansuz to Laguz and back; any other id gives -1.
        /// </summary>
        internal static int PairOf(int id)
        {
            switch (id) { case FehuId: return WunjoId; case WunjoId: return FehuId; case AnsuzId: return LaguzId; case LaguzId: return AnsuzId; }
            return -1;
        }

        internal static bool InPair(int id) { return id == FehuId || id == WunjoId || id == AnsuzId || id == LaguzId; }

        /// <summary>
        /// Draws the first stored shape of each paired rune densely at 200 units and requires both
        /// Recognize and Pair to return that rune; always true when pair rules are off.
        /// </summary>
        public static bool PairSelfTest()
        {
            if (!s_pairRules) return true;
            EnsureDefaults();
            foreach (int want in new[] { FehuId, WunjoId, AnsuzId, LaguzId })
            {
                Shape sh = default(Shape); bool have = false;
                foreach (Shape c in AllShapes())
                    if (c.Id == want) { sh = c; have = true; break; }
                if (!have) return false;
                var ring = new List<Pt>();
                for (int s = 0; s < sh.Strokes.Length; s++)
                {
                    float[] k = sh.Strokes[s];
                    // Each consecutive point pair becomes 31 interpolated points for the first
                    // piece and 30 for later ones, so shared corners are not duplicated.
                    for (int i = 0; i + 3 < k.Length; i += 2)
                        for (int t = (i == 0 ? 0 : 1); t <= 30; t++)
                        {
                            float u = t / 30f;
                            ring.Add(new Pt(200f * (k[i] + (k[i + 2] - k[i]) * u),
                                            200f * (k[i + 1] + (k[i + 3] - k[i + 1]) * u), s));
                        }
                }
                if (Recognize(ring).Id != want || Pair(ring) != want) return false;
            }
            return true;
        }

        /// <summary>
        /// Asymmetric: lists which runner-up ids count as confusable with the winner; Ansuz accepts
        /// Wunjo only if the most recent Pair call on this thread saw a closed Wunjo.
        /// </summary>
        internal static bool SameGroup(int s, int winner)
        {
            if (winner == FehuId) return s == WunjoId || s == ThurisazId;
            if (winner == WunjoId) return s == FehuId || s == ThurisazId || s == AnsuzId;
            if (winner == AnsuzId) return s == LaguzId || (s == WunjoId && s_wunjoClosed);
            if (winner == LaguzId) return s == AnsuzId;
            return false;
        }

        public static int Pair(List<Pt> raw)
        {
            return Pair(raw == null || raw.Count < 2 ? new List<Seg>() : StrokeSegments(raw, true));
        }

        /// <summary>
        /// Classifies a drawing of 2 to 6 merged segments by a near-vertical stem and the arms
        /// attached to its right; returns -1 whenever the layout fits none of the patterns.
        /// </summary>
        static int Pair(List<Seg> segs)
        {
            if (segs == null || segs.Count < 2 || segs.Count > 6) return -1;

            int stem = -1;
            float stemLen = 0f;
            // Stem is the longest segment within 35 degrees of vertical (0.6109 radians), and it
            // must cover at least half of the unit box.
            for (int n = 0; n < segs.Count; ++n)
            {
                Seg o = segs[n];
                float dy = o.BY - o.AY;
                float len = o.Len;
                if (len > stemLen && Math.Abs(dy) >= len * (float)Math.Cos(0.6108652381980153)) { stemLen = len; stem = n; }
            }
            if (stem < 0 || stemLen < 0.5f) return -1;

            Seg c = segs[stem];
            float ox = c.AX, oy = c.AY;
            float ux = (c.BX - c.AX) / stemLen, uy = (c.BY - c.AY) / stemLen;
            // Orients the stem so u points toward larger Y, with the origin at its lower-Y end.
            if (uy < 0f) { ox = c.BX; oy = c.BY; ux = -ux; uy = -uy; }
            // Normal n = (uy, -ux): for u = (0, 1) this gives (1, 0), so positive offsets lie
            // toward larger X.
            float nx = uy, ny = -ux;

            var arms = new List<float[]>();
            for (int r = 0; r < segs.Count; ++r)
            {
                if (r == stem) continue;
                Seg s = segs[r];
                // off is the perpendicular distance from the stem line, at the position along the
                // stem as a fraction of stem length.
                float offA = (s.AX - ox) * nx + (s.AY - oy) * ny;
                float atA = ((s.AX - ox) * ux + (s.AY - oy) * uy) / stemLen;
                float offB = (s.BX - ox) * nx + (s.BY - oy) * ny;
                float atB = ((s.BX - ox) * ux + (s.BY - oy) * uy) / stemLen;
                // Ensures end A is the one nearer the stem, so arms are read from their attachment
                // outward regardless of drawing direction.
                if (Math.Abs(offB) < Math.Abs(offA))
                {
                    float tmp = offA; offA = offB; offB = tmp;
                    tmp = atA; atA = atB; atB = tmp;
                }
                if (s.Len < PairMinArm) continue;
                // Every long arm must start near the stem and end at least 0.07 to its right; a
                // single violating arm rejects the whole drawing rather than being skipped.
                if (offA > 0.22f || offA < -0.12f || offB < 0.07f) return -1;
                if (atA < -0.08f || atA > 1.12f) return -1;
                // Arm angle in degrees measured from the normal: 0 for an arm straight out to the
                // right, negative when it slopes toward the stem's lower-Y end.
                float ang = (float)(Math.Atan2((atB - atA) * stemLen, offB - offA) * 180d / Math.PI);
                if (Math.Abs(ang) > 70f) return -1;
                // Arm record: start offset, start position along the stem, angle, then the tip
                // rebuilt in unit-box coordinates for the tip-gap test.
                arms.Add(new[] { offA, atA, ang, ox + nx * offB + ux * atB * stemLen, oy + ny * offB + uy * atB * stemLen });
            }

            // Cleared on every path that reaches arm classification; only the Wunjo branch may set
            // it.
            s_wunjoClosed = false;
            // A single arm sloping down by more than 8 degrees from the upper 40% of the stem
            // means Laguz.
            if (arms.Count == 1)
                return arms[0][2] < -8f && arms[0][1] >= 0.6f ? LaguzId : -1;
            if (arms.Count != 2) return -1;

            // hi is the arm attached further along u; the two arms must attach at least 0.12 stem
            // lengths apart.
            float[] hi = arms[0][1] >= arms[1][1] ? arms[0] : arms[1];
            float[] lo = hi == arms[0] ? arms[1] : arms[0];
            float tipGap = (float)Math.Sqrt((hi[3] - lo[3]) * (hi[3] - lo[3]) + (hi[4] - lo[4]) * (hi[4] - lo[4]));
            if (hi[1] - lo[1] < 0.12f) return -1;

            // Tips meeting (gap ≤ 0.18) with the lower arm angled at least 15 degrees above the
            // upper one form a closed head: Wunjo at the top of the stem, Thurisaz when the head
            // sits mid-stem.
            if (tipGap <= 0.18f && lo[2] > hi[2] + 15f && hi[2] < 5f && lo[2] > -5f)
            {
                if (hi[1] >= 0.85f)
                {
                    // Closed Wunjo additionally needs the lower arm rising 12 degrees or more and
                    // tips within 0.12; SameGroup reads this flag.
                    s_wunjoClosed = lo[2] >= 12f && tipGap <= 0.12f;
                    return WunjoId;
                }
                if (hi[1] <= 0.82f && hi[1] >= 0.5f && lo[1] <= 0.42f && hi[2] < -8f) return ThurisazId;
                return -1;
            }
            // Both arms sloping down by more than 8 degrees means Ansuz, provided the upper one
            // attaches in the top 40% of the stem.
            if (hi[2] < -8f && lo[2] < -8f)
                return hi[1] >= 0.6f ? AnsuzId : -1;
            // Fehu: both arms level or rising, within 30 degrees of each other, at least one
            // rising above 3 degrees, and either tips apart or the upper arm clearly rising.
            if (Math.Abs(hi[2] - lo[2]) <= 30f && hi[2] > -3f && lo[2] > -3f && Math.Max(hi[2], lo[2]) > 3f
                && (tipGap >= 0.12f || hi[2] > 8f))
                return FehuId;
            return -1;
        }

        /// <summary>
        /// True when the drawing and some non-extra template of this id cover each other; it reads
        /// the templates as they are and relies on EnsureDefaults having run.
        /// </summary>
        public static bool BindGeometry(List<Pt> raw, int id)
        {
            if (raw == null || raw.Count < 2) return false;
            List<Seg> segs = StrokeSegments(raw);
            if (segs.Count == 0) return false;
            Pt[] cand = Normalize(SegmentInk(segs));
            foreach (Template t in s_templates)
                if (t.Id == id && !t.Extra && Covered(cand, t.Points) && Covered(t.Points, cand)) return true;
            return false;
        }

        /// <summary>
        /// Every source point needs a target point with a direction within 45 degrees (0.785
        /// radians) and a distance of at most 0.19, else coverage fails.
        /// </summary>
        static bool Covered(Pt[] source, Pt[] target)
        {
            foreach (Pt p in source)
            {
                float nearest = float.MaxValue;
                foreach (Pt q in target)
                {
                    float da = Math.Abs(p.A - q.A);
                    // Directions are undirected angles in [0, π), so the difference wraps at π:
                    // 0.1 and 3.0 differ by about 0.24.
                    da = Math.Min(da, 3.1415927f - da);
                    if (da > 0.7853982f) continue;
                    float d = Dist(p, q);
                    if (d < nearest) nearest = d;
                }
                if (nearest > 0.19f) return false;
            }
            return true;
        }

        static List<Seg> StrokeSegments(List<Pt> pts)
        {
            return StrokeSegments(pts, false);
        }

        /// <summary>
        /// Scales all points by the larger bounding-box side, keeping aspect ratio, simplifies each
        /// stroke, then repeatedly drops retraced segments and joins touching parallel ones until
        /// nothing changes.
        /// </summary>
        static List<Seg> StrokeSegments(List<Pt> pts, bool collinear)
        {
            var segs = new List<Seg>();
            if (pts == null || pts.Count < 2) return segs;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Pt q in pts) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            float size = Math.Max(x1 - x0, y1 - y0);
            // A drawing whose points all coincide produces no segments.
            if (size < 1e-5f) return segs;
            float tol = SegmentTolerance;

            int start = 0;
            // Strokes are contiguous runs of equal S; the extra pass at i == Count flushes the
            // last run.
            for (int i = 1; i <= pts.Count; ++i)
            {
                if (i < pts.Count && pts[i].S == pts[start].S) continue;
                // Each run is processed alone, so its points get stroke index 0.
                var stroke = new List<Pt>();
                for (int k = start; k < i; ++k)
                    stroke.Add(new Pt((pts[k].X - x0) / size, (pts[k].Y - y0) / size, 0));
                // Endpoints are always kept; Simplify adds interior break points, and sorting
                // restores their order along the stroke.
                var keep = new List<int> { 0 };
                Simplify(stroke, 0, stroke.Count - 1, tol, keep);
                keep.Add(stroke.Count - 1);
                keep.Sort();
                for (int k = 1; k < keep.Count; ++k)
                {
                    Pt p0 = stroke[keep[k - 1]], p1 = stroke[keep[k]];
                    // Pieces no longer than the tolerance are dropped, so a tap or a tiny hook
                    // adds no segment.
                    if (Dist(p0, p1) > tol) segs.Add(new Seg(p0.X, p0.Y, p1.X, p1.Y));
                }
                start = i;
            }

            // Each change restarts the scan, since removing or replacing an entry invalidates both
            // loop indexes.
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int s = 0; s < segs.Count && !changed; ++s)
                    for (int t = 0; t < segs.Count && !changed; ++t)
                    {
                        if (s == t) continue;
                        Seg u = segs[s], v = segs[t];
                        // u lies within tolerance of v at both ends and is not longer, so it
                        // retraces v and is removed.
                        if (u.Len <= v.Len + tol && PointSeg(u.AX, u.AY, v) <= tol && PointSeg(u.BX, u.BY, v) <= tol)
                        {
                            segs.RemoveAt(s);
                            changed = true;
                            break;
                        }
                        // Parallel segments that touch are replaced by the longest span of their
                        // four endpoints; with collinear set they must also share a line, so
                        // side-by-side parallel strokes stay separate.
                        if (Parallel(u, v)
                            && (PointSeg(u.AX, u.AY, v) <= tol || PointSeg(u.BX, u.BY, v) <= tol || PointSeg(v.AX, v.AY, u) <= tol || PointSeg(v.BX, v.BY, u) <= tol)
                            && (!collinear || Collinear(u, v, tol * 1.5f)))
                        {
                            segs[s] = Span(u, v);
                            segs.RemoveAt(t);
                            changed = true;
                        }
                    }
            }
            return segs;
        }

        /// <summary>
        /// Each segment contributes only its two endpoints, tagged with its own index, so
        /// resampling distributes points along segments and never across the gap between them.
        /// </summary>
        static List<Pt> SegmentInk(List<Seg> segs)
        {
            var ink = new List<Pt>();
            for (int i = 0; i < segs.Count; ++i)
            {
                ink.Add(new Pt(segs[i].AX, segs[i].AY, i));
                ink.Add(new Pt(segs[i].BX, segs[i].BY, i));
            }
            return ink;
        }

        /// <summary>
        /// Recursive farthest-point simplification (Ramer–Douglas–Peucker): the point farthest from
        /// the chord a–b is kept if beyond tol, and both halves are processed again.
        /// </summary>
        static void Simplify(List<Pt> l, int a, int b, float tol, List<int> keep)
        {
            if (b <= a + 1) return;
            var chord = new Seg(l[a].X, l[a].Y, l[b].X, l[b].Y);
            float far = -1f;
            int at = -1;
            for (int i = a + 1; i < b; ++i)
            {
                float d = PointSeg(l[i].X, l[i].Y, chord);
                if (d > far) { far = d; at = i; }
            }
            if (far <= tol) return;
            keep.Add(at);
            Simplify(l, a, at, tol, keep);
            Simplify(l, at, b, tol, keep);
        }

        /// <summary>
        /// Distance from a point to a segment via the clamped projection parameter; a zero-length
        /// segment gives the distance to A.
        /// </summary>
        static float PointSeg(float px, float py, Seg s)
        {
            float dx = s.BX - s.AX, dy = s.BY - s.AY;
            float len2 = dx * dx + dy * dy;
            float t = len2 > 1e-12f ? ((px - s.AX) * dx + (py - s.AY) * dy) / len2 : 0f;
            t = Math.Max(0f, Math.Min(1f, t));
            float ex = px - (s.AX + t * dx), ey = py - (s.AY + t * dy);
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Zero-length segments count as parallel to anything, and opposite directions count too
        /// because the cosine's sign is dropped.
        /// </summary>
        static bool Parallel(Seg a, Seg b)
        {
            float la = a.Len, lb = b.Len;
            if (la < 1e-6f || lb < 1e-6f) return true;
            float cos = ((a.BX - a.AX) * (b.BX - b.AX) + (a.BY - a.AY) * (b.BY - b.AY)) / (la * lb);
            return Math.Abs(cos) >= (float)Math.Cos(SegmentParallel);
        }

        /// <summary>
        /// Measures how far both ends of the shorter segment lie from the infinite line through the
        /// longer one.
        /// </summary>
        static bool Collinear(Seg a, Seg b, float maxOff)
        {
            Seg longer = a.Len >= b.Len ? a : b;
            Seg shorter = longer == a ? b : a;
            float len = longer.Len;
            if (len < 1e-6f) return true;
            float ux = (longer.BX - longer.AX) / len, uy = (longer.BY - longer.AY) / len;
            float offA = Math.Abs((shorter.AX - longer.AX) * uy - (shorter.AY - longer.AY) * ux);
            float offB = Math.Abs((shorter.BX - longer.AX) * uy - (shorter.BY - longer.AY) * ux);
            return offA <= maxOff && offB <= maxOff;
        }

        /// <summary>
        /// Example: (0,0)-(0.5,0) and (0.4,0)-(1,0) give the farthest pair (0,0)-(1,0).
        /// </summary>
        static Seg Span(Seg a, Seg b)
        {
            float[] xs = { a.AX, a.BX, b.AX, b.BX };
            float[] ys = { a.AY, a.BY, b.AY, b.BY };
            float best = -1f;
            int i0 = 0, i1 = 1;
            for (int i = 0; i < 4; ++i)
                for (int k = i + 1; k < 4; ++k)
                {
                    float dx = xs[i] - xs[k], dy = ys[i] - ys[k];
                    float d2 = dx * dx + dy * dy;
                    if (d2 > best) { best = d2; i0 = i; i1 = k; }
                }
            return new Seg(xs[i0], ys[i0], xs[i1], ys[i1]);
        }

        /// <summary>
        /// Resamples to N points, scales by the larger bounding-box side into a unit range, centres
        /// on the centroid, and assigns each point an undirected direction from its neighbours.
        /// </summary>
        static Pt[] Normalize(List<Pt> pts)
        {
            Pt[] p = Resample(pts, N);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Pt q in p) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            float size = Math.Max(x1 - x0, y1 - y0);
            // Floor on the size prevents division by zero when all resampled points coincide.
            if (size < 1e-5f) size = 1e-5f;
            float cx = 0f, cy = 0f;
            for (int i = 0; i < p.Length; ++i)
            {
                p[i].X = (p[i].X - x0) / size;
                p[i].Y = (p[i].Y - y0) / size;
                cx += p[i].X;
                cy += p[i].Y;
            }
            cx /= p.Length;
            cy /= p.Length;
            for (int i = 0; i < p.Length; ++i) { p[i].X -= cx; p[i].Y -= cy; }
            for (int i = 0; i < p.Length; ++i)
            {
                // Neighbours must share S; a point with none computes atan2(0, 0), which is 0.
                int prev = i > 0 && p[i - 1].S == p[i].S ? i - 1 : i;
                int next = i + 1 < p.Length && p[i + 1].S == p[i].S ? i + 1 : i;
                float ang = (float)Math.Atan2(p[next].Y - p[prev].Y, p[next].X - p[prev].X);
                // Folding into [0, π) makes the drawing direction irrelevant for matching.
                if (ang < 0f) ang += 3.1415927f;
                p[i].A = ang;
            }
            return p;
        }

        /// <summary>
        /// Places n points evenly along the total within-stroke length; the first input point is
        /// always first, and leftover distance carries across stroke gaps.
        /// </summary>
        static Pt[] Resample(List<Pt> pts, int n)
        {
            float total = 0f;
            for (int i = 1; i < pts.Count; ++i)
                if (pts[i].S == pts[i - 1].S) total += Dist(pts[i - 1], pts[i]);
            var outp = new List<Pt>(n) { pts[0] };
            // Zero total length returns n copies of the first point.
            if (total < 1e-6f)
            {
                while (outp.Count < n) outp.Add(pts[0]);
                return outp.ToArray();
            }
            // Example: two separate segments of length 1 give total 2 and step 2/47 for n = 48.
            float step = total / (n - 1);
            float acc = 0f;
            var src = new List<Pt>(pts);
            for (int i = 1; i < src.Count; ++i)
            {
                if (src[i].S != src[i - 1].S) continue;
                float d = Dist(src[i - 1], src[i]);
                if (acc + d >= step && d > 0f)
                {
                    float t = (step - acc) / d;
                    var q = new Pt(src[i - 1].X + t * (src[i].X - src[i - 1].X), src[i - 1].Y + t * (src[i].Y - src[i - 1].Y), src[i].S);
                    outp.Add(q);
                    // The new point is inserted so the next iteration measures from it, allowing
                    // several points on one long piece.
                    src.Insert(i, q);
                    acc = 0f;
                }
                else acc += d;
            }
            while (outp.Count < n) outp.Add(src[src.Count - 1]);
            // Rounding can leave one point short or produce one too many; padding with the last
            // point and trimming keep exactly n.
            if (outp.Count > n) outp.RemoveRange(n, outp.Count - n);
            return outp.ToArray();
        }

        /// <summary>
        /// Best penalized distance to the Extra Pertho templates only, float.MaxValue for unusable
        /// input.
        /// </summary>
        internal static float PerthoExtraDistance(List<Pt> raw)
        {
            EnsureDefaults();
            if (raw == null || raw.Count < 2) return float.MaxValue;
            List<Seg> segs = StrokeSegments(raw);
            if (segs.Count == 0) return float.MaxValue;
            int segCount = segs.Count;
            Pt[] cand = Normalize(SegmentInk(segs));
            float best = float.MaxValue;
            foreach (Template t in s_templates)
            {
                if (!t.Extra) continue;
                float d = CloudMatch(cand, t.Points) * (1f + SegmentPenalty * Math.Abs(segCount - t.Segments));
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Greedy matching from every sixth start point in both directions, keeping the lowest sum;
        /// both clouds must have the same length, which Normalize guarantees with N.
        /// </summary>
        static float CloudMatch(Pt[] a, Pt[] b)
        {
            int n = a.Length;
            int step = (int)Math.Floor(Math.Pow(n, 0.5));
            float best = float.MaxValue;
            for (int i = 0; i < n; i += step)
            {
                best = Math.Min(best, CloudDistance(a, b, i));
                best = Math.Min(best, CloudDistance(b, a, i));
            }
            return best;
        }

        /// <summary>
        /// Matches each point of a, starting at start, to its nearest unmatched point of b; earlier
        /// matches weigh more, from 1 down to 1/n.
        /// </summary>
        static float CloudDistance(Pt[] a, Pt[] b, int start)
        {
            int n = a.Length;
            var matched = new bool[n];
            float sum = 0f;
            int i = start;
            do
            {
                int index = -1;
                float min = float.MaxValue;
                for (int j = 0; j < n; ++j)
                {
                    if (matched[j]) continue;
                    float d = DistA(a[i], b[j]);
                    if (d < min) { min = d; index = j; }
                }
                // Exactly n iterations over n points leave an unmatched point every time, so index
                // is always found.
                matched[index] = true;
                float weight = 1f - (float)((i - start + n) % n) / n;
                sum += weight * min;
                i = (i + 1) % n;
            } while (i != start);
            return sum;
        }

        static float Dist(Pt a, Pt b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Reads MR_AW with invariant culture, so "0.5" means one half; an unparsable value makes
        /// float.Parse throw.
        /// </summary>
        public static void SetAngleWeightFromEnv()
        {
            string s = Environment.GetEnvironmentVariable("MR_AW");
            if (!string.IsNullOrEmpty(s)) AngleWeight = float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Euclidean distance with the angle difference as a third coordinate scaled by
        /// AngleWeight.
        /// </summary>
        static float DistA(Pt a, Pt b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            float da = Math.Abs(a.A - b.A);
            // Example: angles 0.1 and 3.0 differ by 2.9, folded to about 0.24; with weight 0.3
            // that adds about 0.07 as the third coordinate.
            if (da > Math.PI / 2) da = 3.1415927f - da;
            float wa = AngleWeight * da;
            return (float)Math.Sqrt(dx * dx + dy * dy + wa * wa);
        }

        /// <summary>
        /// Ids 0 to 23 use Names, ids from 24 use BindNames at id - 24, and anything else falls
        /// back to the number's text.
        /// </summary>
        static string NameOf(int id)
        {
            if (id >= 0 && id < Names.Length) return Names[id];
            int b = id - 24;
            if (b < 0 || b >= MagiaRuneGlyphTable.BindNames.Length) return id.ToString();
            return MagiaRuneGlyphTable.BindNames[b];
        }

        public static string DisplayName(int id)
        {
            return NameOf(id);
        }

        /// <summary>
        /// New list, but the Shape values share their stroke arrays with RuneShapes.
        /// </summary>
        public static List<Shape> AllShapes()
        {
            return new List<Shape>(RuneShapes);
        }

        /// <summary>
        /// Recognizes the first shape of each id in RuneShapes, scaled to 200 units, and counts
        /// mismatches; bad lists each failure as name, arrow and recognized name.
        /// </summary>
        internal static int SelfTest(out string bad)
        {
            EnsureDefaults();
            int miss = 0;
            var badSb = new StringBuilder();
            int prevId = -1;
            for (int i = 0; i < RuneShapes.Length; ++i)
            {
                Shape s = RuneShapes[i];
                var pts = new List<Pt>();
                if (s.Id != prevId) // jeden pomiar na token
                {
                    prevId = s.Id;
                    for (int d = 0; d < s.Strokes.Length; ++d)
                        for (int i2 = 0; i2 + 1 < s.Strokes[d].Length; i2 += 2)
                            pts.Add(new Pt(s.Strokes[d][i2] * 200f, s.Strokes[d][i2 + 1] * 200f, d));
                    Result r = Recognize(pts);
                    if (r.Id != s.Id)
                    {
                        ++miss;
                        badSb.Append(s.Name).Append('\u2192').Append(r.Id >= 0 ? NameOf(r.Id) : "nic").Append(' ');
                    }
                }
            }
            bad = badSb.ToString();
            return miss;
        }

        /// <summary>
        /// Registration order: base runes, bind variants, then the extra Pertho variants.
        /// </summary>
        public static void EnsureDefaults()
        {
            if (s_defaults) return;
            s_defaults = true;
            foreach (Shape s in RuneShapes) Register(s.Id, s.Name, s.Strokes);
            foreach (Shape s in BindVariantShapes()) Register(s.Id, s.Name, s.Strokes);
            foreach (float[][] s in PerthoVariants()) RegisterExtra(PerthoId, "Pertho", s);
        }

        public static bool Rules548 { get { return s_rules548; } set { s_rules548 = value; } }

        /// <summary>
        /// Checks CrossRule on two hand-made crossings, then requires each listed rune's first
        /// shape to be recognized and accepted.
        /// </summary>
        public static bool Rules548SelfTest()
        {
            if (!s_rules548) return true;
            EnsureDefaults();
            // Stem x = 0.3 meets the arm at its midpoint (0.3, 0.5), giving positions 0.5 on both,
            // well past CrossNaudiz, so Naudiz.
            if (CrossRule(Dense(new[] { L(0.3f, 0f, 0.3f, 1f), L(0f, 0.3f, 0.6f, 0.7f) })) != NaudizId) return false;
            // The arm starts at the stem's end (0, 1), so both positions are 0 and CrossLaguz
            // selects Laguz.
            if (CrossRule(Dense(new[] { L(0f, 0f, 0f, 1f), L(0f, 1f, 0.45f, 0.6f) })) != LaguzId) return false;
            foreach (int want in new[] { LaguzId, NaudizId, AnsuzId, FehuId, EihwazId, TiwazId, ThurisazId })
            {
                Shape sh = default(Shape); bool have = false;
                foreach (Shape c in AllShapes())
                    if (c.Id == want) { sh = c; have = true; break; }
                if (!have) return false;
                Result r = Recognize(Dense(sh.Strokes));
                if (r.Id != want || !r.Ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Same densification as PairSelfTest: 200-unit scale, 31 points for a stroke's first piece
        /// and 30 per later piece, stroke index kept.
        /// </summary>
        static List<Pt> Dense(float[][] strokes)
        {
            var o = new List<Pt>();
            for (int s = 0; s < strokes.Length; s++)
            {
                float[] k = strokes[s];
                for (int i = 0; i + 3 < k.Length; i += 2)
                    for (int t = (i == 0 ? 0 : 1); t <= 30; t++)
                    {
                        float u = t / 30f;
                        o.Add(new Pt(200f * (k[i] + (k[i + 2] - k[i]) * u),
                                     200f * (k[i + 1] + (k[i + 3] - k[i + 1]) * u), s));
                    }
            }
            return o;
        }

        /// <summary>
        /// Applies the enabled rule groups in order and returns the first rule that changes or
        /// confirms the result; the cloud result is kept otherwise.
        /// </summary>
        static Result Arbiter548(List<Pt> raw, Result r)
        {
            if (r.Id < 0) return r;
            int won = r.Id, second = r.SecondId;

            // Crossing position decides between Laguz and Naudiz when they are the top two; a rule
            // switch to Laguz must stay within LaguzSpan of the current distance.
            if ((ArbMask & 1) != 0 && (won == LaguzId || won == NaudizId) && (second == LaguzId || second == NaudizId))
            {
                int ruled = CrossRule(raw);
                if (ruled >= 0 && ruled != won)
                {
                    float ds = DistanceTo(raw, ruled);
                    if (ds <= r.Distance * (ruled == LaguzId ? LaguzSpan : ArbSpan)) return Take(r, ruled, ds, won);
                }
                else if (ruled == won && !r.Ok)
                {
                    return Confirm(raw, r);
                }
            }

            // Pair overturns Eihwaz only toward Ansuz, and Tiwaz or Thurisaz only toward Fehu;
            // this call also updates the closed-Wunjo flag.
            if ((ArbMask & 2) != 0 && (won == EihwazId || won == TiwazId || won == ThurisazId))
            {
                int ruled = Pair(raw);
                if (ruled == AnsuzId && won == EihwazId || ruled == FehuId && won != EihwazId)
                {
                    float ds = DistanceTo(raw, ruled);
                    if (ds <= r.Distance * ArbSpan) return Take(r, ruled, ds, won);
                }
            }

            // Leg shape decides between Raidho and Berkano, and the change is logged through
            // MagiaLog with a throttle key.
            if ((ArbMask & 8) != 0 && (won == RaidhoId || won == BerkanoId))
            {
                int ruled = LegRule(raw);
                if (ruled >= 0 && ruled != won)
                {
                    float ds = DistanceTo(raw, ruled);
                    if (ds <= r.Distance * ArbSpan)
                    {
                        try
                        {
                            MagiaLog.Throttled("glyph.leg871", "Rysowanie run (0.40.871): budowa nogi zmienia " + Names[won] + " → " + Names[ruled], 2f, LogLevel.Info);
                        }
                        catch (Exception e) { MagiaLog.Site("Glyph.leg871", e); }
                        return Take(r, ruled, ds, won);
                    }
                }
            }

            if ((ArbMask & 16) != 0 && (won == UruzId || won == AnsuzId) && (second == UruzId || second == AnsuzId))
            {
                Result? t = ArbPair872(raw, r, won, UruzLegRule872(raw));
                if (t.HasValue) return t.Value;
            }

            if ((ArbMask & 32) != 0 && (won == DagazId || won == MannazId) && (second == DagazId || second == MannazId || second == EhwazId))
            {
                Result? t = ArbPair872(raw, r, won, CrossHeightRule872(raw));
                if (t.HasValue) return t.Value;
            }

            if ((ArbMask & 64) != 0 && (won == AnsuzId || won == ThurisazId) && (second == AnsuzId || second == ThurisazId))
            {
                Result? t = ArbPair872(raw, r, won, ReturnRule872(raw));
                if (t.HasValue) return t.Value;
            }
            return r;
        }

        /// <summary>
        /// Returns null when the rule is silent, agrees with an accepted winner, or proposes an id
        /// too far away; the caller then moves on to the next rule group.
        /// </summary>
        static Result? ArbPair872(List<Pt> raw, Result r, int won, int ruled)
        {
            if (ruled < 0) return null;
            if (ruled == won)
            {
                if (r.Ok) return null;
                Result c = Confirm(raw, r);
                // Agreement forces acceptance when the distance is within LooseDistance even if
                // the margin test failed.
                if (!c.Ok && r.Distance <= LooseDistance) c.Ok = true;
                if (c.Ok) Arb872Hits++;
                return c;
            }
            float ds = DistanceTo(raw, ruled);
            if (ds > r.Distance * ArbSpan) return null;
            // A switched winner within LooseDistance is accepted even when Take's stricter check
            // failed.
            Result t = Take(r, ruled, ds, won);
            if (!t.Ok && ds <= LooseDistance) t.Ok = true;
            Arb872Hits++;
            try
            {
                MagiaLog.Throttled("glyph.arb872", "Rysowanie run (0.40.872): budowa znaku zmienia " + Names[won] + " → " + Names[ruled], 2f, LogLevel.Info);
            }
            catch (Exception e) { MagiaLog.Site("Glyph.arb872", e); }
            return t;
        }

        /// <summary>
        /// Densifies with seven interpolated points between consecutive same-stroke points, then
        /// normalizes x by width and y by height separately, so aspect ratio is not kept; null for
        /// fewer than four points or a flat box.
        /// </summary>
        static List<float[]> Norm872(List<Pt> raw, out float w, out float h)
        {
            w = h = 0f;
            if (raw == null || raw.Count < 4) return null;
            var P = new List<Pt>();
            for (int i = 0; i < raw.Count; ++i)
            {
                P.Add(raw[i]);
                if (i + 1 < raw.Count && raw[i + 1].S == raw[i].S)
                    for (int k = 1; k < 8; ++k)
                    {
                        float m = k / 8f;
                        P.Add(new Pt(raw[i].X + (raw[i + 1].X - raw[i].X) * m, raw[i].Y + (raw[i + 1].Y - raw[i].Y) * m, raw[i].S));
                    }
            }
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Pt q in P) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            w = x1 - x0; h = y1 - y0;
            if (h < 1e-4f || w < 1e-4f) return null;
            var o = new List<float[]>(P.Count);
            foreach (Pt q in P) o.Add(new[] { (q.X - x0) / w, (q.Y - y0) / h });
            return o;
        }

        /// <summary>
        /// Splits height into 20 rows and counts rows with ink in the right quarter. Example: 11
        /// rows give 0.55 (Uruz), 6 give 0.3 (Ansuz), 8 give 0.4 (no decision).
        /// </summary>
        internal static int UruzLegRule872(List<Pt> raw)
        {
            float w, h;
            var p = Norm872(raw, out w, out h);
            if (p == null || w < 0.25f * h) return -1;
            var occ = new bool[20];
            // Clamping to row 19 keeps y = 1 inside the array.
            foreach (float[] q in p)
                if (q[0] >= 0.75f) occ[Math.Min(19, (int)(q[1] * 20))] = true;
            int n = 0;
            foreach (bool b in occ) if (b) ++n;
            float cover = n / 20f;
            return cover >= UruzRightCover ? UruzId : (cover <= AnsuzRightCover ? AnsuzId : -1);
        }

        /// <summary>
        /// After deskewing, the middle band gives the crossing's vertical extent, and the left and
        /// right edge bands give their lowest y; the crossing's low end relative to the higher edge
        /// minimum decides the rune.
        /// </summary>
        internal static int CrossHeightRule872(List<Pt> raw)
        {
            float w, h;
            var p0 = Norm872(raw, out w, out h);
            if (p0 == null || w < 0.3f * h) return -1;
            var p = Deskew872(p0);

            float top = float.MinValue, cut = float.MaxValue, topB = float.MaxValue, botB = float.MaxValue;
            int nc = 0;
            foreach (float[] q in p)
            {
                // Points between 0.12 and 0.15, or between 0.85 and 0.88, fall in no band.
                if (q[0] >= 0.15f && q[0] <= 0.85f) { top = Math.Max(top, q[1]); cut = Math.Min(cut, q[1]); ++nc; }
                else if (q[0] < 0.12f) topB = Math.Min(topB, q[1]);
                else if (q[0] > 0.88f) botB = Math.Min(botB, q[1]);
            }
            if (nc < 4 || topB == float.MaxValue || botB == float.MaxValue) return -1;
            float cross = top - cut;
            if (cross < 0.15f) return -1;
            // Example: cut 0.4, top 0.9 and edge minima 0.1 and 0 give (0.4 - 0.1) / 0.5 = 0.6,
            // between the thresholds, so -1; cut 0.3 gives 0.2 / 0.6 ≈ 0.33, Dagaz.
            float rel = (cut - Math.Max(topB, botB)) / cross;
            return rel <= BelowDagaz ? DagazId : (rel >= BelowMannaz ? MannazId : -1);
        }

        /// <summary>
        /// Fits the leftmost x of ten height rows against row centre by least squares; a slope
        /// between 0.05 and 0.8 in size is sheared out and x is renormalized to 0..1, otherwise the
        /// points are returned unchanged.
        /// </summary>
        static List<float[]> Deskew872(List<float[]> n)
        {
            var left = new float[10];
            for (int i = 0; i < 10; ++i) left[i] = float.MaxValue;
            foreach (float[] p in n)
            {
                int row = Math.Min(9, (int)(p[1] * 10f));
                left[row] = Math.Min(left[row], p[0]);
            }
            double sy = 0d, sx = 0d, sxy = 0d, syy = 0d;
            int cnt = 0;
            for (int r = 0; r < 10; ++r)
            {
                if (left[r] >= float.MaxValue) continue;
                double y = (r + 0.5) / 10d;
                sy += y;
                sx += left[r];
                sxy += y * left[r];
                syy += y * y;
                ++cnt;
            }
            if (cnt < 4) return n;
            double den = cnt * syy - sy * sy;
            if (Math.Abs(den) < 1e-9) return n;
            float slope = (float)((cnt * sxy - sy * sx) / den);
            if (Math.Abs(slope) < 0.05f || Math.Abs(slope) > 0.8f) return n;

            float lo = float.MaxValue, hi = float.MinValue;
            var o = new List<float[]>(n.Count);
            foreach (float[] t in n)
            {
                float x = t[0] - slope * t[1];
                lo = Math.Min(lo, x);
                hi = Math.Max(hi, x);
                o.Add(new[] { x, t[1] });
            }
            float span = hi - lo;
            if (span < 1e-4f) return n;
            foreach (float[] v in o) v[0] = (v[0] - lo) / span;
            return o;
        }

        /// <summary>
        /// Finds the rightmost point beyond x = 0.2 and looks for ink slightly below it in y (0.02
        /// to 0.12) and not far left of it; such a return stroke means Thurisaz, otherwise Ansuz.
        /// </summary>
        internal static int ReturnRule872(List<Pt> raw)
        {
            float w, h;
            var p = Norm872(raw, out w, out h);
            if (p == null || w < 0.15f * h) return -1;
            float far = -1f, farY = 0f;
            // Strictly larger x wins, so the first of several equally far points sets farY.
            foreach (float[] q in p)
                if (q[0] > 0.2f && q[0] > far) { far = q[0]; farY = q[1]; }
            if (far < 0.5f) return -1;
            bool back = false;
            foreach (float[] q in p)
                if (q[0] > 0.2f && q[0] >= far - 0.35f && q[1] < farY - 0.02f && q[1] >= farY - 0.12f) { back = true; break; }
            return back ? ThurisazId : AnsuzId;
        }

        /// <summary>
        /// Uses the same densification as Norm872 but keeps raw units; the left fifth of the width
        /// must span 70% of the height as a stem before the foot rule or the leg reach decides.
        /// </summary>
        internal static int LegRule(List<Pt> raw)
        {
            if (raw == null || raw.Count < 4) return -1;
            var P = new List<Pt>();
            for (int i = 0; i < raw.Count; ++i)
            {
                P.Add(raw[i]);
                if (i + 1 < raw.Count && raw[i + 1].S == raw[i].S)
                    for (int k = 1; k < 8; ++k)
                    {
                        float m = k / 8f;
                        P.Add(new Pt(raw[i].X + (raw[i + 1].X - raw[i].X) * m, raw[i].Y + (raw[i + 1].Y - raw[i].Y) * m, raw[i].S));
                    }
            }
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Pt q in P) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            float w = x1 - x0, h = y1 - y0;
            if (h < 1e-4f || w < 0.15f * h) return -1;

            float stemTop = float.MaxValue, stemBot = float.MinValue, reach = 0f;
            foreach (Pt q in P)
            {
                if (q.X - x0 <= 0.2f * w) { stemTop = Math.Min(stemTop, q.Y); stemBot = Math.Max(stemBot, q.Y); }
                // Reach is the furthest x, as a fraction of width, among points in the band at the
                // smallest Y.
                if (q.Y - y0 <= LegBand * h) reach = Math.Max(reach, (q.X - x0) / w);
            }
            if (stemBot - stemTop < 0.7f * h) return -1;
            // The foot rule takes priority; reach is used only when it gives no answer. Example:
            // LegSelfTest's Berkano reaches about 0.4 in that band, at or below LegBerkano.
            int foot = FootRule871(P, x0, y0, w, h);
            if (foot >= 0) return foot;
            if (reach >= LegRaidho) return RaidhoId;
            if (reach <= LegBerkano) return BerkanoId;
            return -1;
        }

        /// <summary>
        /// Among lower-half points right of the stem, compares the y at the furthest reach with the
        /// lowest y. Example: LegSelfTest's Raidho leg tip sits at y 0 with lowest y 0, difference
        /// 0, so Raidho; its Berkano tip sits near 0.25 above a lowest y near 0.05, so Berkano.
        /// </summary>
        internal static int FootRule871(List<Pt> pts, float minX, float minY, float w, float h)
        {
            float maxR = -1f;
            float tipY = 0f, topY = float.MaxValue;
            bool have = false;
            foreach (Pt q in pts)
            {
                float nx = (q.X - minX) / w, ny = (q.Y - minY) / h;
                if (ny > 0.5f || nx <= FootStem) continue;
                have = true;
                if (nx > maxR) { maxR = nx; tipY = ny; }
                topY = Math.Min(topY, ny);
            }
            if (!have || maxR < FootMinReach) return -1;
            float rel = tipY - topY;
            int up = rel <= FootRaidhoDrop ? RaidhoId : (rel >= FootBerkanoDrop ? BerkanoId : -1);
            if (up >= 0) Foot871Hits++;
            return up;
        }

        /// <summary>
        /// LegRule must classify four drawn variants correctly, and Recognize must either name them
        /// correctly or at least not turn the Raidho variants into Berkano; detail names the first
        /// failing check.
        /// </summary>
        public static bool LegSelfTest(out string detail)
        {
            detail = null;
            EnsureDefaults();
            var raidho = Dense(new[] { L(0f, 0f, 0f, 1f, 0.425f, 0.72f, 0f, 0.45f, 0.5f, 0f) });
            var berkano = Dense(new[] { L(0f, 0f, 0f, 1f), L(0f, 1f, 0.55f, 0.75f, 0f, 0.5f), L(0f, 0.5f, 0.55f, 0.25f, 0f, 0f) });
            var berkano1 = Dense(new[] { L(0f, 0f, 0f, 1f, 0.55f, 0.75f, 0f, 0.5f, 0.55f, 0.25f, 0f, 0f) });
            var raiRuka = Dense(new[] { L(0f, 0f, 0f, 1f, 0.5f, 0.8f, 0.45f, 0.6f, 0f, 0.5f, 0.35f, 0f) });
            if (LegRule(raidho) != RaidhoId) { detail = "LegRule Raidho"; return false; }
            if (LegRule(berkano) != BerkanoId || LegRule(berkano1) != BerkanoId) { detail = "LegRule Berkano"; return false; }
            if (LegRule(raiRuka) != RaidhoId) { detail = "LegRule Raidho ręką"; return false; }
            Result r = Recognize(raidho);
            if (r.Id != RaidhoId) { detail = "Raidho→" + r.Name; return false; }
            r = Recognize(berkano);
            if (r.Id != BerkanoId) { detail = "Berkano→" + r.Name; return false; }
            r = Recognize(berkano1);
            if (r.Id != BerkanoId) { detail = "Berkano 1 kreska→" + r.Name; return false; }
            r = Recognize(raiRuka);
            if (r.Id == BerkanoId) { detail = "Raidho ręką→Berkano"; return false; }
            var raiPien = Dense(new[] { L(0f, 0f, 0f, 1f, 0.55f, 0.8f, 0f, 0.55f, 0.75f, 0.18f) });
            if (LegRule(raiPien) != RaidhoId) { detail = "LegRule Raidho z długim pniem"; return false; }
            r = Recognize(raiPien);
            if (r.Id == BerkanoId) { detail = "Raidho z długim pniem→Berkano"; return false; }
            return true;
        }

        /// <summary>
        /// Makes s the winner and the old winner second, with margin forced to at least MinMargin.
        /// Example: old 1.2 and new 1.0 give second 1.2, margin 1.2; new 2.0 gives second max(1.2,
        /// 2.06) = 2.06, margin 1.03.
        /// </summary>
        static Result Take(Result r, int s, float ds, int old)
        {
            Result t = r;
            t.Id = s;
            t.Name = NameOf(s);
            t.Distance = Math.Max(ds, 1e-4f);
            t.SecondId = old;
            t.SecondDistance = Math.Max(r.Distance, t.Distance * MinMargin);
            t.Margin = t.SecondDistance / t.Distance;
            t.Pair = true;
            t.Ok = t.Distance <= MaxDistance || r.Ok && t.Distance <= LooseDistance && t.Margin >= MinMargin;
            return t;
        }

        /// <summary>
        /// Keeps the winner and its distance but raises the margin to at least MinMargin before
        /// re-running the acceptance test.
        /// </summary>
        static Result Confirm(List<Pt> raw, Result r)
        {
            Result c = r;
            c.Margin = Math.Max(r.Margin, MinMargin);
            c.Pair = true;
            c.Ok = r.Distance <= MaxDistance || r.Distance <= LooseDistance && c.Margin >= LooseMargin;
            return c;
        }

        /// <summary>
        /// Needs exactly two merged segments: the stem is the one closer to vertical (within 30
        /// degrees, 0.5236 radians), and the arm must span at least a quarter of the unit box.
        /// </summary>
        internal static int CrossRule(List<Pt> raw)
        {
            List<Seg> segs = StrokeSegments(raw, true);
            if (segs.Count != 2) return -1;
            // Angle from vertical, 0 for a vertical segment and π/2 for a horizontal one,
            // independent of drawing direction.
            Func<Seg, float> tilt = g => (float)Math.Atan2(Math.Abs(g.BX - g.AX), Math.Abs(g.BY - g.AY));
            Seg stem = tilt(segs[0]) <= tilt(segs[1]) ? segs[0] : segs[1];
            Seg arm = stem == segs[0] ? segs[1] : segs[0];
            if (tilt(stem) > 0.5235988f || arm.Len < 0.25f) return -1;

            float ex = stem.BX - stem.AX, ey = stem.BY - stem.AY;
            float fx = arm.BX - arm.AX, fy = arm.BY - arm.AY;
            float cross = ex * fy - ey * fx;
            if (Math.Abs(cross) < 1e-6f) return -1;
            float dx = arm.AX - stem.AX, dy = arm.AY - stem.AY;
            // Crossing parameters of the two lines via 2D cross products, 0 at each segment's A
            // and 1 at its B; parallel segments were rejected just above.
            float tStem = (dx * fy - dy * fx) / cross;
            float tArm = (dx * ey - dy * ex) / cross;
            float edgeStem = Math.Min(tStem, 1f - tStem);
            float edgeArm = Math.Min(tArm, 1f - tArm);
            // Distance of the crossing from the nearest end, on both segments, separates a mid
            // crossing (Naudiz) from a corner join (Laguz); cases in between give -1.
            if (edgeArm >= CrossNaudiz && edgeStem >= CrossNaudiz) return NaudizId;
            if (edgeArm <= CrossLaguz && edgeStem <= CrossLaguz) return LaguzId;
            return -1;
        }

        /// <summary>
        /// Each variant is a stem from (0,1) to (0,0) with two bent strokes leaving its ends,
        /// vertex at fraction g of width s and depth dy, ending just beyond the stem's height
        /// range.
        /// </summary>
        static List<float[][]> PerthoVariants()
        {
            var w = new List<float[][]>();
            foreach (float s in PerthoWidths)
                foreach (float g in PerthoVertex)
                    foreach (float dy in PerthoDepth)
                        w.Add(new float[][]
                        {
                            new float[]{0.0f,1.0f, 0.0f,0.0f},
                            new float[]{0.0f,1.0f, g*s,1.0f-dy, s,1.05f},
                            new float[]{0.0f,0.0f, g*s,dy, s,-0.05f},
                        });
            return w;
        }

        static float[] L(params float[] p) { return p; }

        /// <summary>
        /// Each bind variant is produced at three horizontal scales, with id 24 plus
        /// BindVariantOf[i] and that bind's name.
        /// </summary>
        public static List<Shape> BindVariantShapes()
        {
            var seeds = new List<Shape>();
            float[] scales = { 1f, 0.8f, 1.25f };
            for (int i = 0; i < MagiaRuneGlyphTable.BindVariants.Length; ++i)
                foreach (float sc in scales)
                {
                    int w = MagiaRuneGlyphTable.BindVariantOf[i];
                    float[][] src = MagiaRuneGlyphTable.BindVariants[i];
                    float[][] s = new float[src.Length][];
                    for (int a = 0; a < src.Length; ++a)
                    {
                        s[a] = (float[])src[a].Clone();
                        for (int k = 0; k < s[a].Length; k += 2) s[a][k] *= sc;
                    }
                    seeds.Add(new Shape(24 + w, MagiaRuneGlyphTable.BindNames[w], s));
                }
            return seeds;
        }

        /// <summary>
        /// Only x coordinates are scaled, so each copy has a different aspect ratio after
        /// StrokeSegments scales by the larger side; Ingwaz gets a fourth, wider copy.
        /// </summary>
        static Shape[] BuildShapes()
        {
            var L = new List<Shape>();
            float[] tall = { 1f, 0.8f, 1.25f };
            float[] stretch = { 1f, 0.8f, 1.25f, 1.6667f };
            for (int i = 0; i < MagiaRuneGlyphTable.Strokes.Length; i++)
            {
                // The array index serves as the rune id, so each entry in Strokes lines up with
                // the same index in Names.
                foreach (float m in (Names[i] == "Ingwaz" ? stretch : tall))
                {
                    float[][] src = MagiaRuneGlyphTable.Strokes[i];
                    float[][] s = new float[src.Length][];
                    for (int a = 0; a < src.Length; ++a)
                    {
                        s[a] = (float[])src[a].Clone();
                        for (int k = 0; k < s[a].Length; k += 2) s[a][k] *= m;
                    }
                    L.Add(new Shape(i, Names[i], s));
                }
            }
            for (int i = 0; i < MagiaRuneGlyphTable.BindStrokes.Length; i++)
            {
                foreach (float m in tall)
                {
                    float[][] src = MagiaRuneGlyphTable.BindStrokes[i];
                    float[][] s = new float[src.Length][];
                    for (int a = 0; a < src.Length; ++a)
                    {
                        s[a] = (float[])src[a].Clone();
                        for (int k = 0; k < s[a].Length; k += 2) s[a][k] *= m;
                    }
                    L.Add(new Shape(24 + i, MagiaRuneGlyphTable.BindNames[i], s));
                }
            }
            return L.ToArray();
        }
    }
}
