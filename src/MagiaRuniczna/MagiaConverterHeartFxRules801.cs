/*
 * Pure functions that turn a converter phase, progress and time into effect levels: point-light
 * strength, a flickering ray strength, an emission multiplier and a turning-speed factor. Each is
 * zero or neutral at rest. DedicatedMustSkipRenderers says when renderers must not be built.
 * SelfTest checks each rule against fixed inputs and returns the first failure's message in
 * detail.
 */
namespace MagiaRuniczna;

using System;

/// <summary>
/// Strong phased light + visible rays + dedicated-safe skip contract.
/// </summary>
internal static class MagiaConverterHeartFxRules801 {
    internal const float OldLightMax = 0.5f;
    internal const float LightMaxStrong = 4.0f;
    internal const float LightRangeStrong = 10.0f;
    internal const float LightMaxDistanceStrong = 40.0f;
    internal const float WorkStartGlowStrong = 0.35f;
    internal const float RayMinWorking = 0.55f;
    internal const float EmissionBoost = 1.75f;
    internal const float TurnBoostStrong = 3.5f;
    internal const float TrembleStrongDeg = 8.0f;
    internal const float BobStrongMeters = 0.035f;
    internal const int RayCount = 6;
    internal const float RayLength = 1.35f;

    /// <summary>
    /// Any phase other than Rest lights up. Intensity is clamped to [0, 1.25] and scaled by 4, so 1
    /// gives 4 and anything above 1.25 gives 5.
    /// </summary>
    internal static float PointLight(MagiaConverterLightRules.Phase ph, float intensity01) {
        if (ph == MagiaConverterLightRules.Phase.Rest) {
            return 0f;
        }
        return Math.Max(0f, Math.Min(1.25f, intensity01)) * LightMaxStrong;
    }

    /// <summary>
    /// Only Working emits rays. flick swings between 0.82 and 1 with |sin(9.5 t)|, and the base
    /// rises from 0.35 at progress 0 to 1 at progress 1. Example: progress 1 and t = 0.5 give flick
    /// ≈ 0.9999 and a ray of about 1, above RayMinWorking 0.55.
    /// </summary>
    internal static float HeartRay(MagiaConverterLightRules.Phase ph, float progress, float t) {
        if (ph != MagiaConverterLightRules.Phase.Working) {
            return 0f;
        }
        float p = Math.Max(0f, Math.Min(1f, progress));
        float flick = 0.82f + 0.18f * (float)Math.Abs(Math.Sin(t * 9.5f));
        float v = (WorkStartGlowStrong + 0.65f * p) * flick;
        return Math.Max(0f, Math.Min(1f, v));
    }

    /// <summary>
    /// intensity is not used: any non-Rest phase gets the fixed 1.75 boost.
    /// </summary>
    internal static float EmissionScale(MagiaConverterLightRules.Phase ph, float intensity) {
        if (ph == MagiaConverterLightRules.Phase.Rest) {
            return 1f;
        }
        return EmissionBoost;
    }

    /// <summary>
    /// Working only, ranging from 1 at progress 0 to 4.5 at progress 1; other phases return 0, not
    /// 1.
    /// </summary>
    internal static float TurnFactorStrong(MagiaConverterLightRules.Phase ph, float progress) {
        if (ph != MagiaConverterLightRules.Phase.Working) {
            return 0f;
        }
        return 1f + TurnBoostStrong * Math.Max(0f, Math.Min(1f, progress));
    }

    /// <summary>
    /// True for a dedicated server or a null graphics device, so only a client with graphics builds
    /// renderers.
    /// </summary>
    internal static bool DedicatedMustSkipRenderers(bool isDedicated, bool nullGfx) {
        return isDedicated || nullGfx;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. The Bolt check requires
    /// MagiaConverterLightRules.Bolt to stay 0 for a working phase, since rays come from HeartRay.
    /// </summary>
    internal static bool SelfTest(out string detail) {
        detail = "";
        if (!(LightMaxStrong > OldLightMax + 1.0f)) {
            detail = "LightMaxStrong not above old";
            return false;
        }
        if (PointLight(MagiaConverterLightRules.Phase.Rest, 1f) != 0f) {
            detail = "idle point light must be 0";
            return false;
        }
        float pw = PointLight(MagiaConverterLightRules.Phase.Working, 1f);
        if (pw < LightMaxStrong * 0.99f) {
            detail = "working light " + pw;
            return false;
        }
        if (pw <= OldLightMax) {
            detail = "working light not above old 0.5 threshold";
            return false;
        }
        if (HeartRay(MagiaConverterLightRules.Phase.Rest, 1f, 1.0f) != 0f) {
            detail = "idle ray must be 0";
            return false;
        }
        float ray = HeartRay(MagiaConverterLightRules.Phase.Working, 1.0f, 0.5f);
        if (ray < RayMinWorking) {
            detail = "working ray " + ray + " < " + RayMinWorking;
            return false;
        }
        if (MagiaConverterLightRules.Bolt(MagiaConverterLightRules.Phase.Working, 0f, 5000L, 0f) != 0f) {
            detail = "sky Bolt must stay 0 (rays are HeartRay)";
            return false;
        }
        if (!DedicatedMustSkipRenderers(true, false) || !DedicatedMustSkipRenderers(false, true)) {
            detail = "dedicated/nullGfx must skip";
            return false;
        }
        if (DedicatedMustSkipRenderers(false, false)) {
            detail = "client with gfx must NOT skip";
            return false;
        }
        if (EmissionScale(MagiaConverterLightRules.Phase.Working, 1f) < 1.5f) {
            detail = "emission boost";
            return false;
        }
        if (TurnFactorStrong(MagiaConverterLightRules.Phase.Rest, 1f) != 0f) {
            detail = "turn idle";
            return false;
        }
        if (TurnFactorStrong(MagiaConverterLightRules.Phase.Working, 1f) < 4f) {
            detail = "turn working";
            return false;
        }
        detail = "ok801 heart VFX idle-off working-strong rays+light FAIL-old LightMax0.5 PASS-new>=4";
        return true;
    }
}
