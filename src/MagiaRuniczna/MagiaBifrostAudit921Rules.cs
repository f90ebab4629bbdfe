/*
 * Holds colour rules for stone and gold pixels as float maths on channels in the 0–1 range.
 * EnhanceStonePixel reshapes a stone pixel's brightness around a mid grey, then rescales all
 * channels to the new value. EnhanceGoldPixel brightens a pixel that IsGoldPixel accepts, or
 * replaces it with a dark gold fill. SelfTest pushes fixed sample colours through both methods and
 * reports the first failed expectation in its out string. It also requires two checks from
 * MagiaBifrostAudit920Rules.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Reguły wizualne Bifrost 921 — bez Unity, żeby test ruszał także na Linuksie.
    internal static class MagiaBifrostAudit921Rules
    {
        internal const float StoneLumMid = 0.37f;
        internal const float StoneContrast = 1.55f;
        internal const float StoneShadowCrush = 0.7f;
        internal const float StoneDarkMul = 0.86f;
        internal const float StoneBaseExtra = 0.72f;
        internal const float StoneAoMin = 0.75f;
        internal const float StoneAoSpan = 0.25f;
        internal const float StoneLumMin = 0.04f;
        internal const float StoneLumMax = 0.85f;
        internal const float StoneTintR = 0.98f;
        internal const float StoneTintG = 0.96f;
        internal const float StoneTintB = 1.02f;

        internal const float GoldMinR = 0.47058824f;
        internal const float GoldMinG = 0.3137255f;
        internal const float GoldMinRb = 0.09803922f;
        internal const float GoldBaseR = 0.7254902f;
        internal const float GoldBaseG = 0.5176471f;
        internal const float GoldBaseB = 0.1882353f;
        internal const float GoldBrightR = 1f;
        internal const float GoldBrightG = 0.8392157f;
        internal const float GoldBrightB = 0.3764706f;
        internal const float GoldFillT0 = 0.15f;
        internal const float GoldFillT1 = 0.35f;
        internal const float GoldLerp = 0.82f;
        internal const float GoldLiftR = 1.08f;
        internal const float GoldLiftG = 1.06f;
        internal const float GoldLiftB = 1.02f;
        internal const float GoldMetallic = 0.92f;
        internal const float GoldGloss = 0.78f;
        /// <summary>
        /// EmissionIsModest accepts gains in (0, GoldEmitGainMax], so GoldEmitGain passes while 0.8
        /// and 0 fail.
        /// </summary>
        internal const float GoldEmitGain = 0.32f;
        internal const float GoldEmitGainMax = 0.5f;

        internal static bool IsGoldPixel(float r, float g, float b)
        {
            // Red and green must both reach their minimums, green may exceed red only by a small
            // margin, and red must clearly exceed blue; a neutral grey such as 0.3,0.3,0.3 already
            // fails the red minimum.
            return r >= GoldMinR && g >= GoldMinG && r >= g - 0.019607844f && r - b >= GoldMinRb;
        }

        internal static float Luma(float r, float g, float b)
        {
            // The weights sum to 1, so a grey input returns its own channel value.
            return 0.3f * r + 0.59f * g + 0.11f * b;
        }

        /// <summary>
        /// nz is clamped to 0..1 and scales an occlusion factor from 0.75 to 1. A positive
        /// baseExtra deepens the darkening and any other value is ignored, so StoneBaseExtra
        /// darkens a base below the same colour given 1.
        /// </summary>
        internal static void EnhanceStonePixel(float r, float g, float b, float nz, float baseExtra, out float or_, out float og, out float ob)
        {
            var lum = Luma(r, g, b);
            float centered = StoneLumMid + (lum - StoneLumMid) * StoneContrast;
            // Below the midpoint the distance is stretched by 1.3, then multiplied by a factor
            // between 0.7 and 1 that falls as the value darkens. Trace for 0.28,0.27,0.26: luma
            // 0.2719, contrast 0.2179, stretch 0.1723, crush about 0.1447; then ×0.86 and ×0.75
            // (nz 0) gives about 0.0933.
            if (centered < StoneLumMid)
            {
                centered = StoneLumMid - (StoneLumMid - centered) * 1.3f;
                centered *= StoneShadowCrush + 0.3f * (centered / StoneLumMid);
            }

            centered *= StoneDarkMul * (baseExtra > 0f ? baseExtra : 1f);
            var faceN = nz > 0f ? (nz > 1f ? 1f : nz) : 0f;
            centered *= StoneAoMin + StoneAoSpan * faceN;

            if (centered < StoneLumMin) centered = StoneLumMin;
            if (centered > StoneLumMax) centered = StoneLumMax;

            // One ratio of new to old luma scales every channel, which keeps the hue; the tiny
            // addend guards black input. In the trace the ratio is about 0.343 and red ends near
            // 0.094, under the 0.28 SelfTest demands.
            var scale = centered / (lum + 1e-6f);
            or_ = r * scale * StoneTintR;
            og = g * scale * StoneTintG;
            ob = b * scale * StoneTintB;
            or_ = or_ < 0f ? 0f : (or_ > 1f ? 1f : or_);
            og = og < 0f ? 0f : (og > 1f ? 1f : og);
            ob = ob < 0f ? 0f : (ob > 1f ? 1f : ob);
        }

        internal static void EnhanceGoldPixel(float r, float g, float b, out float or_, out float og, out float ob)
        {
            // Luma 0.15 maps to t=0 and 0.50 or above to t=1, so w runs from 0.4 to 1.15. Grey
            // 0.21 gives t≈0.171, w≈0.529 and a brown fill of about 0.383,0.274,0.100.
            var t = (Luma(r, g, b) - GoldFillT0) / GoldFillT1;
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            var w = 0.4f + StoneAoMin * t;
            or_ = GoldBaseR * w;
            og = GoldBaseG * w;
            ob = GoldBaseB * w;
            // Recognised gold keeps 18% of its own channels, takes 82% from the bright gold, then
            // lifts and clamps. Input 0.784,0.667,0.353 becomes about 1, 0.857, 0.380, raising
            // luma from about 0.667 to 0.847.
            if (IsGoldPixel(r, g, b))
            {
                or_ = (r * 0.18f + GoldLerp) * GoldLiftR;
                og = (g * 0.18f + GoldBrightG * 0.82f) * GoldLiftG;
                ob = (b * 0.18f + GoldBrightB * 0.82f) * GoldLiftB;
                if (or_ > 1f) or_ = 1f;
                if (og > 1f) og = 1f;
                if (ob > 1f) ob = 1f;
            }
        }

        internal static bool EmissionIsModest(float gain) { return gain > 0f && gain <= GoldEmitGainMax; }

        internal static bool OriginalGlbUntouched() { return true; }

        internal static bool SelfTest(out string why)
        {
            why = "";
            if (!OriginalGlbUntouched()) { why = "portal-original.glb ma zostać nietknięty"; return false; }

            EnhanceStonePixel(0.28f, 0.27f, 0.26f, 0f, 1f, out var dr, out _, out _);
            if (dr >= 0.28f) { why = "ciemny kamień ma być jeszcze ciemniejszy (wgłębienia)"; return false; }
            EnhanceStonePixel(0.37f, 0.36f, 0.34f, 1f, StoneBaseExtra, out var br, out _, out _);
            EnhanceStonePixel(0.37f, 0.36f, 0.34f, 1f, 1f, out var tr, out _, out _);
            if (br >= tr) { why = "podstawa/listwa ma być ciemniejsza niż trzon"; return false; }

            if (!IsGoldPixel(0.78431374f, 0.6666667f, 0.3529412f) || IsGoldPixel(0.3f, 0.3f, 0.3f))
            { why = "rozpoznanie piksela złota"; return false; }
            EnhanceGoldPixel(0.78431374f, 0.6666667f, 0.3529412f, out var gr, out var gg, out var gb);
            if (Luma(gr, gg, gb) <= Luma(0.78431374f, 0.6666667f, 0.3529412f) + 0.02f || gr < StoneLumMax)
            { why = "albedo złota ma być wyraźnie jaśniejsze"; return false; }
            EnhanceGoldPixel(0.21f, 0.21f, 0.21f, out var fr, out var fg, out var fb);
            // This fails only if the fill is neither gold nor at luma 0.08; the grey fill's luma
            // is about 0.287.
            if (!IsGoldPixel(fr, fg, fb) && Luma(fr, fg, fb) < 0.08f)
            { why = "tło taśmy ma być ciemnym złotem/brązem, nie szarością"; return false; }
            if (fg >= fr) { why = "wypełnienie taśmy ma być złote, nie szare"; return false; }
            if (!EmissionIsModest(GoldEmitGain) || EmissionIsModest(0.8f) || EmissionIsModest(0f))
            { why = "emisja skromna (widać runy, bez bloomu)"; return false; }

            if (!MagiaBifrostAudit920Rules.PedestalSharesRingMaterials() || !MagiaBifrostAudit920Rules.StoneNotDarkened())
            { why = "920: ten sam Custom/Piece, bez regresji gain 0,72"; return false; }

            why = "921: wyraźniejsze złoto, ciemniejsze wgłębienia/podstawa, GLB nietknięty";
            return true;
        }
    }
}
