/*
 * Pure timing and fill rules for an animated mist: a rotation phase that wraps every 30 seconds, a
 * small sine scale pulse every 8 seconds, and a brightness derived from pool over cap. Non-finite
 * times fall back to neutral values, and SelfTest checks sample outputs of all three.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Animacja obłoku nad ołtarzem (czyste reguły v0.42.218).</summary>
    internal static class MagiaAltarPanelMistRules
    {
        internal const float RotPeriodSec = 30f;
        internal const float PulsePeriodSec = 8f;
        internal const float PulseAmplitude = 0.01f;
        internal const float RebuildPhaseStep = 1f;

        internal static float RotPhase(float timeSec)
        {
            if (float.IsNaN(timeSec) || float.IsInfinity(timeSec))
                return 0f;
            var p = timeSec / RotPeriodSec;
            // Removing the floor keeps only the fractional part, even for negative time; t=45
            // gives 1.5 then 0.5, and t=-15 gives -0.5 - (-1) = 0.5.
            p -= (float)Math.Floor(p);
            if (p < 0f)
                p += 1f;
            return p;
        }

        internal static float PulseScale(float timeSec)
        {
            if (float.IsNaN(timeSec) || float.IsInfinity(timeSec))
                return 1f;
            // Scale stays within 0.99 to 1.01; at t=2 the angle is π/2, giving the 1.01 peak.
            var ang = 2.0 * Math.PI * (timeSec / PulsePeriodSec);
            return 1f + PulseAmplitude * (float)Math.Sin(ang);
        }

        internal static float FillBrightness(float pool, float cap)
        {
            // Caps at or below 0.0001 give ratio 0 and brightness 0.55; pool 5 with cap 10 gives
            // 0.775.
            var ratio = cap > 0.0001f ? pool / cap : 0f;
            if (ratio < 0f)
                ratio = 0f;
            else if (ratio > 1f)
                ratio = 1f;
            return 0.55f + 0.45f * ratio;
        }

        /// <summary>
        /// Stops at the first failing check with its label in detail; detail is null only on
        /// success.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (Math.Abs(RotPhase(0f)) > 0.00001f)
            {
                detail = "phase0";
                return false;
            }

            if (Math.Abs(RotPhase(RotPeriodSec / 2f) - 0.5f) > 0.0001f)
            {
                detail = "phase half";
                return false;
            }

            if (Math.Abs(PulseScale(0f) - 1f) > 0.00001f)
            {
                detail = "pulse0";
                return false;
            }

            if (Math.Abs(PulseScale(PulsePeriodSec / 4f) - (1f + PulseAmplitude)) > 0.0001f)
            {
                detail = "pulse peak";
                return false;
            }

            if (Math.Abs(FillBrightness(0f, 10f) - 0.55f) > 0.0001f)
            {
                detail = "fill0";
                return false;
            }

            if (Math.Abs(FillBrightness(10f, 10f) - 1f) > 0.0001f)
            {
                detail = "fill1";
                return false;
            }

            detail = null;
            return true;
        }
    }
}
