/*
 * Pure formulas for Kenaz zone saturation. Strength scales effects down for wider zones and up for
 * a larger pool, within 0.5..3. For example, radius 6 with pool 100 gives 0.5, and radius 3 with
 * pool 400 gives 2. Upkeep grows with the square root of the radius: radius 12 gives 2 and radius
 * 0.75 gives 0.5. ResizeCost prices enlarging a zone as the difference between two cast prices,
 * each derived from ChargeOfRadius. The *If variants return the neutral 1 when the feature is off.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>Nasycenie Kenaza: siła strefy = (3/r)·sqrt(pool/100) w klamrze 0.5..3, upkeep = (r/3)^0.5
    /// w klamrze 0.5..2; koszt powiększenia strefy jako różnica cen rzutu.</summary>
    internal static class MagiaKenazSaturationRules
    {
        internal const string Key = "KenazNasycenieSilaV1";
        internal const float RefRadius = 3f;
        internal const float RefPool = 100f;
        internal const float MinMult = 0.5f;
        internal const float MaxMult = 3f;
        internal const float UpkeepExp = 0.5f;
        internal const float UpkeepMin = 0.5f;
        internal const float UpkeepMax = 2f;

        internal static float Strength(float radius, float pool)
        {
            if (float.IsNaN(radius) || float.IsNaN(pool)) return 1f;
            // The radius is floored at 0.01 to avoid dividing by zero. A negative pool counts as
            // 0, which makes the multiplier 0 and then clamps it to 0.5.
            float r = radius < 0.01f ? 0.01f : radius;
            float p = pool < 0f ? 0f : pool;
            float mult = RefRadius / r * (float)Math.Sqrt(p / RefPool);
            // Guards against results such as an infinite radius and pool, which give 0·∞. An
            // infinite pool alone gives ∞, which clamps to 3.
            if (float.IsNaN(mult)) return 1f;
            if (mult < MinMult) return MinMult;
            if (mult > MaxMult) return MaxMult;
            return mult;
        }

        internal static float StrengthIf(bool enabled, float radius, float pool)
        {
            if (!enabled) return 1f;
            return Strength(radius, pool);
        }

        internal static float Scale(float value, float mult)
        {
            // Returns value unchanged only when mult is exactly 1.
            return mult != 1f ? value * mult : value;
        }

        internal static float Upkeep(float radius)
        {
            if (float.IsNaN(radius)) return 1f;
            float r = radius < 0.01f ? 0.01f : radius;
            float up = (float)Math.Pow(r / RefRadius, UpkeepExp);
            if (float.IsNaN(up)) return 1f;
            if (up < UpkeepMin) return UpkeepMin;
            if (up > UpkeepMax) return UpkeepMax;
            return up;
        }

        internal static float UpkeepIf(bool enabled, float radius)
        {
            if (!enabled) return 1f;
            return Upkeep(radius);
        }

        /// Ładunek odpowiadający promieniowi strefy (0 i więcej).
        internal static float ChargeOfRadius(float radius, float minRadius, float pillarMax, float handMax)
        {
            // Invalid settings, or a NaN radius, give zero charge.
            if (float.IsNaN(radius) || pillarMax <= minRadius || handMax <= 0f) return 0f;
            // Maps the hand radius onto the pillar scale, then normalises it between minRadius and
            // pillarMax. With min 1, pillar 5, hand 5 and radius 3, the charge is (3 − 1) / 4 =
            // 0.5. The result is not capped at 1.
            float charge = (radius * pillarMax / handMax - minRadius) / (pillarMax - minRadius);
            return charge < 0f ? 0f : charge;
        }

        internal static float CastPrice(float baseCost, float chargeCost, float charge)
        {
            // A negative charge is priced as 0.
            return baseCost + chargeCost * (charge < 0f ? 0f : charge);
        }

        /// Dopłata za powiększenie strefy: różnica cen rzutu, tylko gdy strefa rośnie.
        internal static float ResizeCost(bool enabled, float from, float to, float minRadius, float pillarMax, float handMax, float baseCost, float chargeCost)
        {
            // !(to > from) also rejects NaN radii, so shrinking, equal and invalid sizes all cost
            // nothing.
            if (!enabled || !(to > from)) return 0f;
            float before = CastPrice(baseCost, chargeCost, ChargeOfRadius(from, minRadius, pillarMax, handMax));
            // With base 10, chargeCost 20, min 1, pillar 5 and hand 5, going from radius 2 to 3
            // raises the charge from 0.25 to 0.5. The price goes from 15 to 20, so the extra cost
            // is 5.
            float diff = CastPrice(baseCost, chargeCost, ChargeOfRadius(to, minRadius, pillarMax, handMax)) - before;
            return diff > 0f ? diff : 0f;
        }
    }
}
