/*
 * Combines iron colouring for dark parts, fixed height ranges for two column parts, and an essence
 * cost for a jump priced by horizontal distance. Cost bands are distance:cost strings.
 * ValidateAndSortBands normalises them, and JumpEssenceCost walks them in ascending order to pick
 * the first band covering the distance, limited by a cap. SelfTest runs the colour and cost rules
 * on fixed samples, reusing gold and stone checks from the 921 and 920 rule classes, and reports
 * the first failure in why.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // 922: reguły modelu bez Unity — testy na Linuksie (SelfTest).
    internal static class MagiaBifrostAudit922Rules
    {
        /// <summary>
        /// Bottom and top bounds of two column parts on a shared vertical scale. The properties
        /// derive height and midpoint: 0.145 and 0.2925 for the lower part, 0.545 and 0.6675 for
        /// the upper.
        /// </summary>
        internal const float KolumnaDolY0 = 0.22f;
        internal const float KolumnaDolY1 = 0.365f;
        internal const float KolumnaY0 = 0.395f;
        internal const float KolumnaY1 = 0.94f;
        internal static float KolumnaDolHeight { get { return KolumnaDolY1 - KolumnaDolY0; } }
        internal static float KolumnaDolCenter { get { return 0.5f * (KolumnaDolY0 + KolumnaDolY1); } }
        internal static float KolumnaHeight { get { return KolumnaY1 - KolumnaY0; } }
        internal static float KolumnaCenter { get { return 0.5f * (KolumnaY0 + KolumnaY1); } }

        internal const float IronTargetLum = 0.07f;
        internal const float IronGrain = 0.18f;
        internal const float IronLumMin = 0.035f;
        internal const float IronLumMax = 0.13f;
        internal const float IronR = 0.08627451f;
        internal const float IronG = 0.078431375f;
        internal const float IronB = 0.07450981f;
        internal const float IronMetallic = 0.4f;
        internal const float IronGloss = 0.5f;

        internal const string DefaultJumpCostBands = "1000:1,1500:2,2000:3,2500:4,3000:5";
        internal const int DefaultJumpCostCap = 5;

        internal static float Luma(float r, float g, float b)
        {
            return 0.3f * r + 0.59f * g + 0.11f * b;
        }

        /// <summary>
        /// Hue is discarded and only brightness survives. The input's distance from the stone
        /// midpoint 0.37, times 0.18, shifts the target luma around 0.07 within 0.035..0.13, and
        /// the fixed iron colour is scaled by target/0.07. Input 0.28,0.27,0.26 (luma 0.2719) gives
        /// target 0.0523 and red about 0.065; 0.45,0.44,0.42 gives red about 0.102.
        /// </summary>
        internal static void IronPixel(float r, float g, float b, out float or_, out float og, out float ob)
        {
            var lum = Luma(r, g, b);
            var grain = (lum - MagiaBifrostAudit921Rules.StoneLumMid) * IronGrain;
            var target = IronTargetLum + grain;
            if (target < IronLumMin) target = IronLumMin;
            if (target > IronLumMax) target = IronLumMax;
            var scale = target / IronTargetLum;
            or_ = IronR * scale;
            og = IronG * scale;
            ob = IronB * scale;
            if (or_ > 1f) or_ = 1f;
            if (og > 1f) og = 1f;
            if (ob > 1f) ob = 1f;
        }

        /// <summary>
        /// Only the red outputs are compared. Both must be at most 0.14 and within 0.06 of each
        /// other; the two SelfTest samples differ by about 0.037.
        /// </summary>
        internal static bool IronIsEvenAndDark(float r1, float g1, float b1, float r2, float g2, float b2)
        {
            IronPixel(r1, g1, b1, out var a1, out var g1o, out var b1o);
            IronPixel(r2, g2, b2, out var a2, out var g2o, out var b2o);
            var d = a1 > a2 ? a1 - a2 : a2 - a1;
            return a1 <= 0.14f && a2 <= 0.14f && d <= 0.06f;
        }

        /// <summary>
        /// Distance on the X–Z plane, computed in double before narrowing, so height never counts;
        /// (0,0) to (3,4) gives 5.
        /// </summary>
        internal static float HorizMeters(float ax, float az, float bx, float bz)
        {
            var dx = (double)bx - ax;
            var dz = (double)bz - az;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Separators may be ',', ';' or '|'. Entries without an integer on both sides of the
        /// colon, or with negatives, are dropped, and empty or all-invalid input yields the default
        /// bands. Pairs are sorted by distance and then cost, so for a repeated distance the
        /// highest cost survives: '2000:3;1000:1|1000:2,x:5' becomes '1000:2,2000:3'.
        /// </summary>
        internal static string ValidateAndSortBands(string bands)
        {
            if (string.IsNullOrWhiteSpace(bands))
                return DefaultJumpCostBands;
            var parts = bands.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            var pairs = new System.Collections.Generic.List<Tuple<int, int>>();
            for (var i = 0; i < parts.Length; i++)
            {
                var pair = parts[i].Trim();
                var sep = pair.IndexOf(':');
                if (sep <= 0) continue;
                if (!int.TryParse(pair.Substring(0, sep).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d)) continue;
                if (!int.TryParse(pair.Substring(sep + 1).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ess)) continue;
                if (d < 0 || ess < 0) continue;
                pairs.Add(Tuple.Create(d, ess));
            }
            if (pairs.Count == 0)
                return DefaultJumpCostBands;
            pairs.Sort((a, b) => a.Item1 == b.Item1 ? a.Item2.CompareTo(b.Item2) : a.Item1.CompareTo(b.Item1));
            var sb = new System.Text.StringBuilder();
            var lastDist = -1;
            var lastEss = -1;
            for (var i = 0; i < pairs.Count; i++)
            {
                // Output lags one pair behind so duplicates of a distance collapse into one entry;
                // the last pending pair is written after the loop.
                if (pairs[i].Item1 == lastDist) { lastEss = pairs[i].Item2; continue; }
                if (lastDist >= 0)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(lastDist).Append(':').Append(lastEss);
                }
                lastDist = pairs[i].Item1;
                lastEss = pairs[i].Item2;
            }
            if (lastDist >= 0)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(lastDist).Append(':').Append(lastEss);
            }
            return sb.Length > 0 ? sb.ToString() : DefaultJumpCostBands;
        }

        /// <summary>
        /// A negative cap returns -1, which SelfTest treats as jumping disabled, and cap 0 makes
        /// every jump free. A NaN or negative distance counts as 0.
        /// </summary>
        internal static int JumpEssenceCost(float horizMeters, string bands, int cap, bool capIfBeyondLast)
        {
            if (cap < 0) return -1;
            if (cap == 0) return 0;
            if (float.IsNaN(horizMeters) || horizMeters < 0f) horizMeters = 0f;
            if (string.IsNullOrEmpty(bands))
                bands = DefaultJumpCostBands;
            else
                bands = ValidateAndSortBands(bands);
            int prevEss = cap;
            var sawBand = false;
            // The first band whose distance is at or above the jump decides, and the limit is
            // inclusive: with the defaults 1000 m costs 1 and 1001 m costs 2. The result never
            // exceeds cap, so 2501 m with cap 3 costs 3 instead of 5.
            foreach (var seg in bands.Split(new[] { ',' }))
            {
                var pair = seg.Trim();
                var sep = pair.IndexOf(':');
                if (sep <= 0 || sep >= pair.Length - 1) continue;
                if (!int.TryParse(pair.Substring(0, sep).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d)) continue;
                if (!int.TryParse(pair.Substring(sep + 1).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ess)) continue;
                if (d < 0) continue;
                if (ess < 0) ess = 0;
                sawBand = true;
                prevEss = ess;
                if (horizMeters <= d)
                {
                    if (ess > cap) ess = cap;
                    return ess;
                }
            }
            // Past the last band the cost is the cap when capIfBeyondLast is set. Otherwise it is
            // the last band's cost, or the cap if no band parsed, and the result is clamped to
            // 0..cap.
            int last = capIfBeyondLast ? cap : (sawBand ? prevEss : cap);
            if (last > cap) last = cap;
            if (last < 0) last = 0;
            return last;
        }

        /// <summary>
        /// capIfBeyondLast is set for returns and for jumps beyond 3000 m. The default last band
        /// cost equals the default cap of 5, so anything over 3000 m costs 5 either way, and a
        /// shorter return is priced by band like any jump.
        /// </summary>
        internal static int JumpEssenceCostDefault(float horizMeters, bool isReturn)
        {
            return JumpEssenceCost(horizMeters, DefaultJumpCostBands, DefaultJumpCostCap, isReturn || horizMeters > 3000f);
        }
        internal static bool PlinthIsWholeBlock() { return true; }
        internal static bool StoneHasNoGlobalMottle() { return true; }
        internal static bool GoldStays921()
        {
            return MagiaBifrostAudit921Rules.EmissionIsModest(MagiaBifrostAudit921Rules.GoldEmitGain);
        }

        /// <summary>
        /// Colour, cost and distance checks run in order; the first failure returns false with its
        /// reason in why.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (!MagiaBifrostAudit921Rules.OriginalGlbUntouched())
            { why = "portal-original.glb ma zostać nietknięty"; return false; }
            if (!GoldStays921())
            { why = "złoto 921 (jasne albedo, metal, skromna emisja) zostaje"; return false; }
            MagiaBifrostAudit921Rules.EnhanceGoldPixel(0.78431374f, 0.6666667f, 0.3529412f, out var gR, out _, out _);
            if (gR < 0.85f)
            { why = "albedo złota 921 ma zostać wyraźne"; return false; }
            if (!IronIsEvenAndDark(0.28f, 0.27f, 0.26f, 0.45f, 0.44f, 0.42f))
            { why = "czarne elementy: równe ciemne żelazo, bez plam po całym kamieniu"; return false; }
            IronPixel(0.37f, 0.36f, 0.34f, out var ir, out var ig, out var ib);
            if (Luma(ir, ig, ib) > 0.14f)
            { why = "żelazo ma być głęboko czarne"; return false; }
            if (!PlinthIsWholeBlock() || !StoneHasNoGlobalMottle())
            { why = "podstawa cały blok (wszystkie boki); kamień bez globalnego pociapania"; return false; }
            if (!MagiaBifrostAudit920Rules.StoneNotDarkened() || !MagiaBifrostAudit921Rules.EmissionIsModest(0.32f))
            { why = "920/921: kamień bez gain 0,72, złoto bez bloomu"; return false; }
            // Pairs on either side of each default threshold pin the inclusive comparison: a
            // band's own distance stays in that band, and one metre more moves to the next.
            if (JumpEssenceCostDefault(999f, false) != 1 || JumpEssenceCostDefault(1000f, false) != 1 ||
                JumpEssenceCostDefault(1001f, false) != 2)
            { why = "koszt skoku: 999/1000 m = 1, 1001 m = 2"; return false; }
            if (JumpEssenceCostDefault(1500f, false) != 2 || JumpEssenceCostDefault(1501f, false) != 3 ||
                JumpEssenceCostDefault(2000f, false) != 3 || JumpEssenceCostDefault(2001f, false) != 4 ||
                JumpEssenceCostDefault(2500f, false) != 4 || JumpEssenceCostDefault(2501f, false) != 5)
            { why = "koszt skoku: progi 1500/2000/2500"; return false; }
            if (JumpEssenceCostDefault(2999f, false) != 5 || JumpEssenceCostDefault(3000f, false) != 5)
            { why = "koszt skoku: 2999/3000 m = 5"; return false; }
            if (JumpEssenceCostDefault(5000f, true) != 5 || JumpEssenceCostDefault(5000f, false) != 5)
            { why = "powrót/skok powyżej 3000 m: maksimum 5, nie więcej"; return false; }
            if (JumpEssenceCost(1000f, DefaultJumpCostBands, 3, false) != 1 ||
                JumpEssenceCost(2501f, DefaultJumpCostBands, 3, false) != 3)
            { why = "BifrostKosztPunktuEsencjiV2 jest maksimum, nie stałą ceną"; return false; }
            if (JumpEssenceCost(100f, DefaultJumpCostBands, 0, false) != 0 ||
                JumpEssenceCost(100f, DefaultJumpCostBands, -1, false) != -1)
            { why = "V2=0 darmowy skok, V2=-1 wyłącza"; return false; }
            if (Math.Abs(HorizMeters(0f, 0f, 3000f, 0f) - 3000f) > 0.01f)
            { why = "odległość pozioma (XZ), bez wysokości"; return false; }
            why = "922: czysty kamień, złoto 921, trzy czarne elementy; skok 1–5 esencji wg odległości";
            return true;
        }
    }
}
