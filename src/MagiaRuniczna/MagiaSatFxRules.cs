/*
 * Pure arithmetic that turns a bolt's energy above a reference value into effect sizes. Excess
 * produces the ratio "over", and the other methods take that ratio or a 0..1 share derived from
 * it. The shock share follows a square root that reaches full strength at over 3. The look share
 * is linear and reaches full at over 2. Pierce grows in whole steps. Each method maps NaN and
 * negative input to zero or to its base value rather than letting it spread.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaSatFxRules
    {
        internal const int PierceMaxExtra = 2;
        internal const float PierceFalloff = 0.75f;
        internal const float ShockUFull = 3f;
        internal const float ShockRadiusMin = 3f;
        internal const float ShockRadiusMax = 6f;
        internal const float ShockPushMin = 8f;
        internal const float ShockPushMax = 16f;
        internal const int ShockMaxTargets = 8;
        internal const float LookUFull = 2f;
        internal const float LookCoreMax = 1.6f;
        internal const int LookTrailBase = 10;
        internal const int LookTrailMax = 24;
        internal const int LookSparksMax = 120;
        internal const float LookLightRangeBase = 8f;
        internal const float LookLightRangeMax = 14f;
        internal const float LookLightIntensityBase = 3.2f;
        internal const float LookLightIntensityMax = 5f;
        internal const float LookShell2Speed = 0.4f;

        // nadwyżka energii ponad końcowy bazowy próg (E_ref); 0 = nic
        internal static float Excess(float energy, float eref)
        {
            // Returns the excess as a fraction of eref: energy 60 with eref 30 gives 1.0, and 90
            // gives 2.0. Non-finite input, an eref of 0 or less, or energy at or below eref gives
            // 0, and the result is capped at 1000.
            if (float.IsNaN(energy) || float.IsInfinity(energy) || float.IsNaN(eref) || float.IsInfinity(eref))
                return 0f;
            if (eref <= 0f || energy <= eref) return 0f;
            float r = (energy - eref) / eref;
            return r > 1000f ? 1000f : r;
        }

        // udział wzmocnienia 0..1 z nadwyżki
        internal static float ShockShare(float over)
        {
            // This square-root curve reaches 1 at over 3, so small excesses already weigh a lot:
            // over 0.75 gives sqrt(0.25) = 0.5.
            if (float.IsNaN(over) || over <= 0f) return 0f;
            return (float)Math.Sqrt(over >= ShockUFull ? 1.0 : over / ShockUFull);
        }

        internal static float ShockRadius(float over)
        {
            float share = ShockShare(over);
            if (share <= 0f) return 0f;
            // The radius runs from 3 to 6 m: over 0.75 gives 4.5 m, and over 3 (energy 120 with
            // eref 30) gives 6 m.
            float r = ShockRadiusMin + (ShockRadiusMax - ShockRadiusMin) * share;
            return r > ShockRadiusMax ? ShockRadiusMax : r;
        }

        // siła odepchnięcia celu w odległości dist (m); massFactor zgodny z odsuwaniem Thurisaza
        internal static float ShockPushAt(float over, float dist, float massFactor)
        {
            float radius = ShockRadius(over);
            // Targets beyond the radius, or with a NaN or negative distance, get no push.
            if (radius <= 0f || float.IsNaN(dist) || dist < 0f || dist > radius) return 0f;
            float share = ShockShare(over);
            float baseP = ShockPushMin + (ShockPushMax - ShockPushMin) * share;
            if (baseP > ShockPushMax) baseP = ShockPushMax;
            // The push falls linearly from full at the centre to half at the edge. The mass factor
            // is floored at 0.6, NaN included, so light targets are pushed at most about 1.67
            // times harder. Example: over 3, distance 3, radius 6 and mass 1 give 16 × 0.75 = 12.
            float nearFactor = 1f - 0.5f * (dist / radius);
            float mass = (float.IsNaN(massFactor) || massFactor < 0.6f) ? 0.6f : massFactor;
            return baseP * nearFactor / mass;
        }

        internal static float LookShare(float over)
        {
            if (float.IsNaN(over) || over <= 0f) return 0f;
            // Linear, unlike the shock share: over 1 gives 0.5, and over 2 or more gives 1.
            return over >= LookUFull ? 1f : over / LookUFull;
        }

        internal static float LookCoreScale(float v)
        {
            // The core grows from 1 to 1.6 times its size and the shell from 1 to 2 times across
            // the share range.
            float s = 1f + 0.6f * Clamp01(v);
            return s > LookCoreMax ? LookCoreMax : s;
        }

        internal static float LookShellScale(float v)
        {
            return 1f + Clamp01(v);
        }

        internal static int LookTrailPoints(float over)
        {
            // Math.Round rounds halves to even here. A share of 1 gives 15 points, and a share of
            // 0 keeps the base of 10.
            int p = (int)Math.Round(LookTrailBase * (1f + 0.5f * LookShare(over)));
            if (p < LookTrailBase) return LookTrailBase;
            return p > LookTrailMax ? LookTrailMax : p;
        }

        internal static int LookSparks(float over)
        {
            float share = LookShare(over);
            if (share <= 0f) return 0;
            // Any positive share yields at least 8 sparks: share 0.03 gives 3.6, which rounds to 4
            // and is raised to 8, while share 1 gives 120.
            int n = (int)Math.Round(LookSparksMax * share);
            if (n < 8) return 8;
            return n > LookSparksMax ? LookSparksMax : n;
        }

        internal static float LookLightRange(float v)
        {
            // Light range runs linearly from 8 to 14 m, and intensity from 3.2 to 5, with the
            // share.
            float r = LookLightRangeBase + (LookLightRangeMax - LookLightRangeBase) * Clamp01(v);
            return r > LookLightRangeMax ? LookLightRangeMax : r;
        }

        internal static float LookLightIntensity(float v)
        {
            float i = LookLightIntensityBase + (LookLightIntensityMax - LookLightIntensityBase) * Clamp01(v);
            return i > LookLightIntensityMax ? LookLightIntensityMax : i;
        }

        private static float Clamp01(float v)
        {
            // NaN maps to 0, so no NaN ever reaches a scale, range or intensity.
            if (float.IsNaN(v) || v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        internal static int PierceExtra(float over)
        {
            // Whole steps of excess: over 1.0 up to just under 2 gives 1 extra target, and 2 or
            // more gives 2.
            if (float.IsNaN(over) || over < 1f) return 0;
            if (over >= 2f) return PierceMaxExtra;
            return (int)over;
        }
    }
}
