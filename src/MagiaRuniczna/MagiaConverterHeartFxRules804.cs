/*
 * Pure rules that tone down the 801 heart effects and shape their timing. Dim scales 801's light
 * and ray values to 60 %, and FadeOut01 with ActiveMul ramps effects down over 1.5 s once charging
 * stops. FinaleCurve gives flash, converge and spark envelopes for a 1.2 s finale, which plays
 * when a sequence number moves forward. SelfTest samples these curves at fixed times.
 */
namespace MagiaRuniczna;

using System;

/// <summary>
/// Pure rules.
/// Dim relative strong 801 (~40%), fade-out when released, finale envelope at 100%.
/// </summary>
internal static class MagiaConverterHeartFxRules804 {
    internal const float DimFactor = 0.6f;
    internal const float FadeOutSeconds = 1.5f;
    internal const float FinaleSeconds = 1.2f;
    internal const float FinaleFlashPeak = 1.35f;
    internal const string KeyFinaleSeq = "mr_prz_fin";

    /// <summary>
    /// Negative inputs clamp to 0; for example 801's full light of 4 becomes 2.4.
    /// </summary>
    internal static float Dim(float v801) {
        return Math.Max(0f, v801) * DimFactor;
    }

    /// <summary>
    /// A negative time means not yet stopped and returns full strength. Between 0 and 1.5 s the
    /// value is 1 minus a smoothstep: at 0.75 s, u = 0.5 gives 0.5. At 1.5 s and later it is 0.
    /// </summary>
    internal static float FadeOut01(float secondsSinceStop) {
        if (secondsSinceStop < 0f) {
            return 1f;
        }
        if (secondsSinceStop >= FadeOutSeconds) {
            return 0f;
        }
        float u = secondsSinceStop / FadeOutSeconds;
        float s = u * u * (3f - 2f * u);
        return 1f - s;
    }

    /// <summary>
    /// While holding or charging the multiplier stays 1, whatever the stop timer says.
    /// </summary>
    internal static float ActiveMul(bool holdingOrCharging, float secondsSinceStop) {
        if (holdingOrCharging) {
            return 1f;
        }
        return FadeOut01(secondsSinceStop);
    }

    /// <summary>
    /// All outputs are zero outside 0..1.2 s. With u = time / 1.2, converge rises linearly to 1 at
    /// u = 0.55 and stays there. Sparks rise to 1 by u = 0.25, hold until 0.55, then fall to 0 at u
    /// = 1. Flash is a triangle from u = 0.3 to 0.55, peaking at 1.35 at u = 0.425. Example: 0.4 s
    /// gives u ≈ 0.333, converge ≈ 0.61, sparks 1 and flash ≈ 0.36.
    /// </summary>
    internal static void FinaleCurve(
        float sinceFinale,
        out float flash,
        out float converge01,
        out float sparks01) {
        flash = 0f;
        converge01 = 0f;
        sparks01 = 0f;
        if (sinceFinale < 0f || sinceFinale > FinaleSeconds) {
            return;
        }
        float u = sinceFinale / FinaleSeconds;
        converge01 = u < 0.55f ? u / 0.55f : 1f;
        if (u < 0.25f) {
            sparks01 = u / 0.25f;
        } else if (u < 0.55f) {
            sparks01 = 1f;
        } else {
            sparks01 = Math.Max(0f, 1f - (u - 0.55f) / 0.45f);
        }
        if (u >= 0.3f && u <= 0.55f) {
            float tri = (u - 0.3f) / 0.25f;
            flash = FinaleFlashPeak * (1f - Math.Abs(2f * tri - 1f));
        }
    }

    /// <summary>
    /// Plays only when the sequence moves forward to a positive value, so a repeat or a drop (3→3,
    /// 5→4) does not replay and sequence 0 never triggers.
    /// </summary>
    internal static bool ShouldPlayFinale(int prevSeq, int newSeq) {
        return newSeq > prevSeq && newSeq > 0;
    }

    /// <summary>
    /// The dimmed variants pass phase, intensity, progress and time straight to the 801 rules, so
    /// their phase gating is unchanged.
    /// </summary>
    internal static float PointLightDimmed(MagiaConverterLightRules.Phase ph, float intensity01) {
        return Dim(MagiaConverterHeartFxRules801.PointLight(ph, intensity01));
    }

    internal static float HeartRayDimmed(MagiaConverterLightRules.Phase ph, float progress, float t) {
        return Dim(MagiaConverterHeartFxRules801.HeartRay(ph, progress, t));
    }

    /// <summary>
    /// Stops at the first failed check; the dim check accepts 55..65 % of 801's maximum.
    /// </summary>
    internal static bool SelfTest(out string detail) {
        detail = "";
        float strong = MagiaConverterHeartFxRules801.LightMaxStrong;
        float dimmed = Dim(strong);
        if (!(dimmed < strong * 0.65f) || !(dimmed > strong * 0.55f)) {
            detail = "DimFactor ~40% off strong got " + dimmed;
            return false;
        }
        if (!(strong > dimmed + 1f)) {
            detail = "801 full must exceed 804 dimmed";
            return false;
        }
        float fStart = FadeOut01(0f);
        float fMid = FadeOut01(0.75f);
        float fEnd = FadeOut01(FadeOutSeconds);
        float fPost = FadeOut01(2f);
        if (fStart < 0.99f) {
            detail = "fade at 0 must be ~1";
            return false;
        }
        if (!(fMid > 0.01f) || !(fMid < 0.99f)) {
            detail = "fade mid non-zero/partial " + fMid;
            return false;
        }
        if (fEnd > 0.01f || fPost > 0.01f) {
            detail = "fade end must be 0";
            return false;
        }
        if (ActiveMul(true, 99f) != 1f) {
            detail = "holding ignores fade";
            return false;
        }
        if (Math.Abs(ActiveMul(false, 0.75f) - fMid) > 1e-5f) {
            detail = "ActiveMul fade";
            return false;
        }
        FinaleCurve(0.4f, out float f, out float cv, out float sk);
        if (f < 0.2f || cv < 0.5f || sk < 0.5f) {
            detail = "finale mid weak f=" + f + " c=" + cv + " s=" + sk;
            return false;
        }
        FinaleCurve(9.0f, out f, out cv, out sk);
        if (f != 0f || cv != 0f) {
            detail = "finale after end must be 0";
            return false;
        }
        if (!ShouldPlayFinale(0, 1) || ShouldPlayFinale(3, 3) || ShouldPlayFinale(5, 4)) {
            detail = "finale seq edge";
            return false;
        }
        if (!MagiaConverterHeartFxRules801.DedicatedMustSkipRenderers(true, false)) {
            detail = "dedicated skip";
            return false;
        }
        detail = "ok804 dim60% fade1.5 finale FAIL-old bright801 PASS-new dim+fade";
        return true;
    }
}
