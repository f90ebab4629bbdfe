/*
 * Pure static rules for rune glyphs: size tables per kind, lifetimes and fade alpha, hover
 * brightness and width multipliers, lift above surfaces, and plans for which glyphs to remove once
 * a player goes over the count or point limit. The only state is the mutable PointBudget. Removal
 * planners take parallel arrays (born, until or permanent, points) that share one index and return
 * a boolean mask of the same length. Smoke, SoftSmoke, PentagramClearSmoke and PlanRemovalOk are
 * self-checks that return false if any rule drifts from its expected numbers.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// Czyste reguły znaków: rozmiary, czasy życia, wygaszanie, jasność,
    /// limity na gracza i plan usuwania najstarszych znaków.
    /// </summary>
    internal static class MagiaGlyphRules
    {
        /// <summary>
        /// Alpha fades a timed glyph linearly from 1 to 0 over its last this-many seconds.
        /// </summary>
        internal const float FadeSeconds = 3f;
        /// <summary>
        /// Count cap that PlanRemoval and PlanEvict enforce.
        /// </summary>
        internal const int MaxPerPlayer = 30;
        /// <summary>
        /// Only MayAdd reads this cap, and it applies only to kinds for which Permanent returns
        /// true.
        /// </summary>
        internal const int MaxPermanent = 10;
        /// <summary>
        /// Smoke requires PointBudget to stay within MinPointBudget..MaxPointBudget.
        /// </summary>
        internal const int DefaultPointBudget = 2500;
        internal const int MinPointBudget = 500;
        internal const int MaxPointBudget = 10000;
        internal const float AimRange = 20f;
        internal const float RemoveRange = 12f;
        internal const float ViewDistance = 60f;
        internal const float SurfaceLift = 0.03f;
        internal const float PentagramHover = 0.1f;
        internal const int MaxLights = 6;
        internal const float MarkWidth = 1.6f;
        internal const float MarkBright = 0.45f;
        internal const float MarkLight = 1.8f;
        internal const float GoldMarkBright = 0.25f;
        internal const float GoldMarkLight = 1.2f;
        /// <summary>
        /// RestMul returns this for unmarked glyphs, so they rest at 72% of the marked level.
        /// </summary>
        internal const float RestDim = 0.72f;
        /// <summary>
        /// Soft hover never raises the multiplier above rest times this factor.
        /// </summary>
        internal const float SoftHoverOverRest = 1.3f;
        internal const float SoftMarkWidth = 1.25f;
        internal const float SoftBrightMul = 0.35f;
        /// <summary>
        /// The three SoftLimit values are only upper bounds that SoftSmoke checks against; no
        /// computation uses them.
        /// </summary>
        internal const float SoftLimitOverRest = 1.3f;
        internal const float SoftLimitWidth = 1.3f;
        internal const float SoftLimitBright = 0.2f;
        /// <summary>
        /// Smoke checks that this text is longer than 10 characters and contains neither "PPM" nor
        /// "LPM".
        /// </summary>
        internal const string RemoveHint = "przytrzymaj prawy przycisk: zdejmij znak";
        internal const float PentagramGap = 0.04f;
        internal const float PentagramSampleK = 0.55f;
        internal const int StartSize = 1;
        /// <summary>
        /// A timed glyph is dropped by PlanRemoval only once it has been expired for longer than
        /// this grace period.
        /// </summary>
        internal const long ExpiredCleanupMs = 20000L;

        /// <summary>
        /// Mutable, unlike the constants. PlanRemoval and PlanEvict take the budget as a parameter
        /// rather than reading this field.
        /// </summary>
        internal static int PointBudget = DefaultPointBudget;

        /// <summary>
        /// Five ascending steps per table; Smoke checks the strict ascent and that StartSize is a
        /// valid index. Sizes returns these arrays themselves, so a write into a returned array
        /// changes every later lookup.
        /// </summary>
        private static readonly float[] s_small = { 0.35f, 0.5f, 0.7f, 1f, 1.4f };
        private static readonly float[] s_wall = { 0.6f, 1f, 1.5f, 2.2f, 3f };
        private static readonly float[] s_star = { 1f, 1.5f, 2.2f, 3f, 4.5f };

        /// <summary>
        /// Any kind not named here, such as None, takes the non-gold brightness and light values.
        /// </summary>
        internal static bool IsGold(GlyphKind k)
        {
            return k == GlyphKind.Triangle || k == GlyphKind.Square
                || k == GlyphKind.Circle || k == GlyphKind.Pentagram;
        }

        internal static float BrightFor(GlyphKind k) { return IsGold(k) ? GoldMarkBright : MarkBright; }

        internal static float LightFor(GlyphKind k) { return IsGold(k) ? GoldMarkLight : MarkLight; }

        internal static float RestMul(bool marked) { return marked ? 1f : RestDim; }

        /// <summary>
        /// Unmarked returns rest. Hard mode returns oldMarked. Soft mode clamps oldMarked to [rest,
        /// rest*1.3]. Example: rest 0.62 and oldMarked 1 give min(1, 0.806)=0.806, then max(0.62,
        /// 0.806)=0.806.
        /// </summary>
        internal static float HoverMul(bool marked, float rest, float oldMarked, bool soft)
        {
            if (!marked) return rest;
            if (!soft) return oldMarked;
            // The outer Max wins when oldMarked is below rest, so soft hover never dims beneath
            // the resting level.
            return Math.Max(rest, Math.Min(oldMarked, rest * SoftHoverOverRest));
        }

        internal static float HoverBright(float oldBright, bool soft)
        {
            // Soft mode scales by 0.35, so MarkBright 0.45 becomes 0.1575 and 0.12 becomes 0.042.
            return soft ? oldBright * SoftBrightMul : oldBright;
        }

        internal static float HoverWidth(bool soft) { return soft ? SoftMarkWidth : MarkWidth; }

        /// <summary>
        /// Each row is (rest, marked, bright). The soft multiplier must stay inside [rest,
        /// min(rest*1.3, max(rest, marked))], and the hard and unmarked paths must pass their
        /// inputs through unchanged.
        /// </summary>
        internal static bool SoftSmoke()
        {
            bool ok = true;
            float[,] cases =
            {
                { 0.62f, 1f, 0.12f },
                { 0.62f, 1.2f, 0.12f },
                { 0.72f, 1f, 0.45f },
                { 0.72f, 1.8f, 0.45f },
                { 0.72f, 1.2f, 0.25f },
                { 0.3f, 1f, 0.12f },
                { 1f, 1f, 0.12f },
                { 0.2f, 3f, 0.45f },
            };
            // The row {0.2, 3, 0.45} exercises a large marked value, which the soft path must cap
            // at 0.2*1.3=0.26.
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                float rest = cases[i, 0];
                float marked = cases[i, 1];
                float bright = cases[i, 2];
                float hover = HoverMul(true, rest, marked, true);
                ok &= hover <= rest * SoftLimitOverRest + 0.0001f;
                ok &= hover >= rest - 0.0001f && hover <= Math.Max(rest, marked) + 0.0001f;
                ok &= Near(HoverMul(true, rest, marked, false), marked)
                    && Near(HoverMul(false, rest, marked, true), rest)
                    && Near(HoverMul(false, rest, marked, false), rest);
                ok &= HoverBright(bright, true) <= SoftLimitBright && HoverBright(bright, true) <= bright
                    && Near(HoverBright(bright, false), bright);
            }
            // The soft width 1.25 must sit between 1 and SoftLimitWidth and stay narrower than the
            // hard width 1.6.
            ok &= HoverWidth(true) <= SoftLimitWidth && HoverWidth(true) > 1f
                && HoverWidth(true) < HoverWidth(false) && Near(HoverWidth(false), MarkWidth);
            // Worked values: 0.72*1.3=0.936, which is below MarkLight 1.8 and so becomes the
            // result; with gold light 1.2 and rest 0.62 the cap 0.806 also applies.
            ok &= Near(HoverMul(true, 0.62f, 1f, true), 0.806f)
                && Near(HoverMul(true, RestDim, MarkLight, true), 0.936f)
                && Near(HoverMul(true, 0.62f, GoldMarkLight, true), 0.806f);
            ok &= Near(HoverBright(0.12f, true), 0.042f) && Near(HoverBright(MarkBright, true), 0.1575f);
            return ok;
        }

        /// <summary>Znacznik żyje w swojej klatce i dwie klatki dalej.</summary>
        internal static bool MarkLive(int markFrame, int nowFrame)
        {
            // Three-frame window: a mark from frame 9 is still live at frame 11, but a mark from
            // frame 8 is not. A mark from a frame after nowFrame is also not live.
            return markFrame >= nowFrame - 2 && markFrame <= nowFrame;
        }

        /// <summary>
        /// Square returns 0 because it is permanent. Any other kind not listed here, including
        /// None, also gets 0.
        /// </summary>
        internal static float Seconds(GlyphKind k)
        {
            switch (k)
            {
                case GlyphKind.Triangle: return 15f;
                case GlyphKind.Circle: return 120f;
                case GlyphKind.Pentagram: return 600f;
                default: return 0f;
            }
        }

        internal static bool WheelLocked(bool bookInHand, bool inkActive, bool placing)
        {
            // Locks only while the book is held and either ink is active or a glyph is being
            // placed.
            return bookInHand && (inkActive || placing);
        }

        internal static bool Permanent(GlyphKind k) { return k == GlyphKind.Square; }

        internal static float Lift(GlyphKind k) { return k == GlyphKind.Pentagram ? PentagramHover : SurfaceLift; }

        /// <summary>
        /// Takes the highest finite bump, with a floor of 0 because top starts at 0, and adds
        /// PentagramGap. Negatives, NaN and infinities are ignored, so {0.02, 0.3, NaN} gives 0.34
        /// and {-0.4} gives just the gap.
        /// </summary>
        internal static float PentagramClearLift(IList<float> bumps)
        {
            float top = 0f;
            if (bumps != null)
            {
                for (int i = 0; i < bumps.Count; i++)
                {
                    float v = bumps[i];
                    if (!float.IsNaN(v) && !float.IsInfinity(v) && v > top) top = v;
                }
            }
            return top + PentagramGap;
        }

        internal static bool PentagramClearSmoke()
        {
            return Near(PentagramClearLift(null), PentagramGap)
                && Near(PentagramClearLift(new float[] { 0f, 0.01f }), 0.05f)
                && Near(PentagramClearLift(new float[] { 0.02f, 0.3f, float.NaN }), 0.34f)
                && Near(PentagramClearLift(new float[] { -0.4f }), PentagramGap);
        }

        /// <summary>
        /// Moves at most one step per call whatever the notch magnitude, and clamps into [0,
        /// count-1]. An empty table (count ≤ 0) yields 0, and SizeStep(4, 1, 5) stays at 4. cur is
        /// clamped only after the step, so cur 10 with notch 0 and count 5 returns 4.
        /// </summary>
        internal static int SizeStep(int cur, int notch, int count)
        {
            if (count <= 0) return 0;
            int next = cur + (notch > 0 ? 1 : notch < 0 ? -1 : 0);
            if (next < 0) return 0;
            if (next >= count) return count - 1;
            return next;
        }

        /// <summary>
        /// Every kind other than Triangle and Pentagram, None included, uses the wall table.
        /// </summary>
        internal static float[] Sizes(GlyphKind k)
        {
            if (k == GlyphKind.Triangle) return s_small;
            if (k == GlyphKind.Pentagram) return s_star;
            return s_wall;
        }

        /// <summary>
        /// Permanent kinds are always opaque. Otherwise secondsLeft/3 is clamped to [0,1], so 1.5 s
        /// left gives 0.5, 50 s gives 1, and negative values give 0.
        /// </summary>
        internal static float Alpha(GlyphKind k, float secondsLeft)
        {
            if (Permanent(k)) return 1f;
            float a = secondsLeft / FadeSeconds;
            if (a < 0f) return 0f;
            if (a > 1f) return 1f;
            return a;
        }

        /// <summary>Najstarszy nietrwały znak albo -1.</summary>
        internal static int PickEvict(long[] born, bool[] permanent)
        {
            // permanent is indexed up to born.Length, so both arrays must be at least that long.
            // The strict < keeps the lowest index on ties, and an empty input or an all-permanent
            // input returns -1.
            int pick = -1;
            for (int i = 0; i < born.Length; i++)
            {
                if (permanent[i]) continue;
                if (pick < 0 || born[i] < born[pick]) pick = i;
            }
            return pick;
        }

        internal static bool MayAdd(GlyphKind k, int permanentCount)
        {
            // Non-permanent kinds are always allowed. A permanent kind is allowed while fewer than
            // 10 exist, so 9 passes and 10 fails.
            return !Permanent(k) || permanentCount < MaxPermanent;
        }

        private static bool Near(float a, float b) { return Math.Abs(a - b) < 0.0001f; }

        /// <summary>
        /// Co usunąć: znaki wygasłe dawniej niż ExpiredCleanupMs, potem najstarsze
        /// czasowe, aż liczba i punkty zmieszczą się w limicie.
        /// </summary>
        internal static bool[] PlanRemoval(long[] born, long[] until, int[] points, long nowMs, int budget)
        {
            // First pass: drops timed glyphs (until > 0) whose expiry is more than 20 s past
            // nowMs, and sums the points of the rest. Second pass: repeatedly drops the oldest
            // remaining timed glyph until count ≤ 30 and points ≤ budget. Glyphs with until ≤ 0
            // are never dropped, so if only those remain over the limit the loop stops with the
            // limit still exceeded.
            int n = born.Length;
            bool[] drop = new bool[n];
            int count = n;
            long total = 0L;
            for (int i = 0; i < n; i++)
            {
                // Example at nowMs 100000: until 1000 is 99000 ms past and is dropped, while until
                // 99000 is only 1000 ms past and is kept.
                if (until[i] > 0L && nowMs - until[i] > ExpiredCleanupMs)
                {
                    drop[i] = true;
                    count--;
                }
                else total += points[i];
            }
            // Example: 35 glyphs where the first 10 have until 0 drops indices 10..14, the five
            // oldest timed ones. Three timed glyphs of 1000 points against a 2500 budget drop only
            // index 0.
            while (count > MaxPerPlayer || total > budget)
            {
                int pick = -1;
                for (int i = 0; i < n; i++)
                {
                    if (drop[i] || until[i] <= 0L) continue;
                    if (pick < 0 || born[i] < born[pick]) pick = i;
                }
                // No timed candidate is left, so the loop stops instead of spinning forever.
                if (pick < 0) break;
                drop[pick] = true;
                count--;
                total -= points[pick];
            }
            return drop;
        }

        /// <summary>
        /// Robi miejsce na nowy znak, zdejmując najstarsze nietrwałe.
        /// False, gdy się nie da (evict wtedy pusty).
        /// </summary>
        internal static bool PlanEvict(long[] born, bool[] permanent, int[] points, int needPoints, int budget, out bool[] evict)
        {
            // Counts the incoming glyph up front (n+1 entries and needPoints), then evicts the
            // oldest non-permanent glyphs until it fits. On failure evict is reset to all false,
            // so a caller never sees a partial plan. Example: two glyphs of 1000 plus 1500 needed
            // totals 3500 > 2500; evicting born 5 leaves 2500, which fits.
            int n = born.Length;
            evict = new bool[n];
            int count = n + 1;
            long total = needPoints;
            for (int i = 0; i < n; i++) total += points[i];
            while (count > MaxPerPlayer || total > budget)
            {
                int pick = -1;
                for (int i = 0; i < n; i++)
                {
                    if (evict[i] || permanent[i]) continue;
                    if (pick < 0 || born[i] < born[pick]) pick = i;
                }
                if (pick < 0)
                {
                    // Discards the picks made so far, because the new glyph cannot fit even with
                    // all of them evicted.
                    evict = new bool[n];
                    return false;
                }
                evict[pick] = true;
                count--;
                total -= points[pick];
            }
            return true;
        }

        /// <summary>
        /// Folds every rule check into one bool, so a false result does not say which check failed.
        /// </summary>
        internal static bool Smoke()
        {
            bool ok = true;
            foreach (GlyphKind k in new[] { GlyphKind.Triangle, GlyphKind.Circle, GlyphKind.Square, GlyphKind.Pentagram })
            {
                float[] sizes = Sizes(k);
                ok &= sizes.Length >= 3 && StartSize < sizes.Length;
                for (int i = 1; i < sizes.Length; i++) ok &= sizes[i] > sizes[i - 1];
            }
            ok &= Near(Seconds(GlyphKind.Triangle), 15f) && Near(Seconds(GlyphKind.Circle), 120f)
                && Seconds(GlyphKind.Square) == 0f && Seconds(GlyphKind.Pentagram) > 0f;
            ok &= Permanent(GlyphKind.Square) && !Permanent(GlyphKind.Circle)
                && !Permanent(GlyphKind.Triangle) && !Permanent(GlyphKind.Pentagram);
            ok &= WheelLocked(true, true, false) && WheelLocked(true, false, true)
                && !WheelLocked(true, false, false) && !WheelLocked(false, true, true);
            ok &= Near(FadeSeconds, 3f);
            ok &= PointBudget >= MinPointBudget && PointBudget <= MaxPointBudget;
            ok &= Near(Alpha(GlyphKind.Circle, 50f), 1f) && Near(Alpha(GlyphKind.Circle, 1.5f), 0.5f)
                && Near(Alpha(GlyphKind.Circle, 0f), 0f);
            ok &= Near(Alpha(GlyphKind.Triangle, 10f), 1f) && Near(Alpha(GlyphKind.Square, 0.1f), 1f);
            ok &= PickEvict(new long[] { 50L, 10L, 30L }, new bool[3]) == 1;
            ok &= PickEvict(new long[] { 50L, 10L, 30L }, new bool[] { false, true, false }) == 2;
            ok &= PickEvict(new long[] { 5L, 6L }, new bool[] { true, true }) == -1
                && PickEvict(new long[0], new bool[0]) == -1;
            ok &= MayAdd(GlyphKind.Square, 9) && !MayAdd(GlyphKind.Square, MaxPermanent)
                && MayAdd(GlyphKind.Circle, MaxPermanent) && MayAdd(GlyphKind.Pentagram, MaxPermanent);
            ok &= PlanRemovalOk();
            ok &= MarkLive(10, 10) && MarkLive(9, 11) && !MarkLive(8, 11) && !MarkLive(12, 11)
                && RemoveHint.Length > 10 && !RemoveHint.Contains("PPM") && !RemoveHint.Contains("LPM");
            ok &= Near(BrightFor(GlyphKind.Circle), GoldMarkBright) && Near(LightFor(GlyphKind.Circle), GoldMarkLight)
                && Near(BrightFor(GlyphKind.Pentagram), GoldMarkBright);
            ok &= Near(BrightFor(GlyphKind.Square), BrightFor(GlyphKind.Circle))
                && Near(LightFor(GlyphKind.Triangle), LightFor(GlyphKind.Pentagram))
                && LightFor(GlyphKind.Square) > 1f && Near(BrightFor(GlyphKind.None), MarkBright);
            ok &= Near(RestMul(true), 1f) && RestMul(false) < 1f && RestMul(false) > 0.5f && RestMul(false) < RestMul(true);
            ok &= Near(Lift(GlyphKind.Pentagram), PentagramHover) && Near(Lift(GlyphKind.Circle), SurfaceLift)
                && Near(Lift(GlyphKind.Square), SurfaceLift);
            ok &= SoftSmoke();
            ok &= SizeStep(1, 1, 5) == 2 && SizeStep(1, -1, 5) == 0 && SizeStep(0, -1, 5) == 0
                && SizeStep(4, 1, 5) == 4 && SizeStep(2, 0, 5) == 2 && SizeStep(0, 3, 0) == 0;
            return ok;
        }

        /// <summary>
        /// Scenario results: 32 unexpired timed glyphs drop the two oldest; 12 untimed glyphs drop
        /// nothing; 35 glyphs with 10 untimed drop indices 10..14; points and expiry cases follow;
        /// PlanEvict is then exercised with and without permanent entries.
        /// </summary>
        private static bool PlanRemovalOk()
        {
            bool ok = true;
            long[] born = new long[32];
            long[] until = new long[32];
            for (int i = 0; i < 32; i++)
            {
                born[i] = 1000 + i;
                // An until of 9000000 is far past nowMs 5000, so nothing counts as expired and
                // only the count cap acts.
                until[i] = 9000000L;
            }
            bool[] drop = PlanRemoval(born, until, new int[32], 5000L, DefaultPointBudget);
            ok &= drop[0] && drop[1] && !drop[2] && !drop[31] && Count(drop) == 2;

            born = new long[12];
            until = new long[12];
            for (int i = 0; i < 12; i++) born[i] = 1000 + i;
            drop = PlanRemoval(born, until, new int[12], 5000L, DefaultPointBudget);
            ok &= Count(drop) == 0;

            born = new long[35];
            until = new long[35];
            for (int i = 0; i < 35; i++)
            {
                born[i] = 100 + i;
                until[i] = i < 10 ? 0L : 9000000L;
            }
            drop = PlanRemoval(born, until, new int[35], 5000L, DefaultPointBudget);
            ok &= Count(drop) == 5 && !drop[0] && drop[10] && drop[14] && !drop[15];

            drop = PlanRemoval(new long[] { 1L, 2L, 3L }, new long[] { 9000000L, 9000000L, 9000000L },
                new int[] { 1000, 1000, 1000 }, 5000L, DefaultPointBudget);
            ok &= drop[0] && !drop[1] && !drop[2];

            // Two untimed glyphs of 2000 points total 4000 > 2500, but untimed glyphs are never
            // dropped, so the mask stays empty.
            drop = PlanRemoval(new long[] { 1L, 2L }, new long[2], new int[] { 2000, 2000 }, 5000L, DefaultPointBudget);
            ok &= Count(drop) == 0;

            drop = PlanRemoval(new long[] { 1L, 2L }, new long[] { 1000L, 99000L }, new int[] { 5, 5 }, 100000L, DefaultPointBudget);
            ok &= drop[0] && !drop[1];

            ok &= PlanRemoval(new long[0], new long[0], new int[0], 0L, DefaultPointBudget).Length == 0;

            bool[] evict;
            ok &= PlanEvict(new long[] { 5L, 9L }, new bool[2], new int[] { 1000, 1000 }, 1500, DefaultPointBudget, out evict)
                && evict[0] && !evict[1];
            ok &= PlanEvict(new long[] { 5L, 9L }, new bool[] { true, false }, new int[] { 1000, 1000 }, 1500, DefaultPointBudget, out evict)
                && !evict[0] && evict[1];
            ok &= !PlanEvict(new long[] { 5L, 9L }, new bool[] { true, true }, new int[] { 1200, 1200 }, 500, DefaultPointBudget, out evict)
                && !evict[0] && !evict[1];
            ok &= PlanEvict(new long[] { 5L }, new bool[1], new int[] { 100 }, 200, DefaultPointBudget, out evict) && !evict[0];

            // born is 100-i, so index 29 is the oldest; adding one glyph to a full list of 30 must
            // evict exactly that index.
            long[] full = new long[MaxPerPlayer];
            bool[] perm = new bool[MaxPerPlayer];
            int[] pts = new int[MaxPerPlayer];
            for (int i = 0; i < MaxPerPlayer; i++)
            {
                full[i] = 100 - i;
                pts[i] = 1;
            }
            ok &= PlanEvict(full, perm, pts, 1, DefaultPointBudget, out evict) && evict[29] && Count(evict) == 1;
            return ok;
        }

        private static int Count(bool[] flags)
        {
            int n = 0;
            for (int i = 0; i < flags.Length; i++)
            {
                if (flags[i]) n++;
            }
            return n;
        }
    }
}
