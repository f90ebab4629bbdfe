/*
 * Holds the rune tuning numbers as compile-time constants, plus helpers that turn some of them
 * into results. The helpers give the starting pool from a paid cast cost, a minimum circle radius,
 * a test of whether the player stands in a circle's area, and a three-step tier from a charge
 * value. Const values are copied into the code that uses them at compile time. The helpers depend
 * only on their arguments and these constants.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Stałe projektowe run.
    /// </summary>
    public static class MagiaDesignConstants
    {
        public const bool GlyphInteractionsOnly = true;

        /// <summary>
        /// Lower bound for circle radius, used by both MinStartRadius and PlayerInCircleArea.
        /// </summary>
        public const float MinCircleStartRadiusMeters = 1f;

        /// <summary> Połowa kosztu castu.</summary>
        public const float InitialPoolFromCastCostFraction = 0.5f;

        public const float KenazTiwazInitialPoolEitr = 100f;

        public const bool BondGraphicsEnabled = false;

        public const float AnsuzCruiseDrainPerSec = 5f;

        /// <summary>
        /// Applied to AnsuzCruiseDrainPerSec of 5, a factor of 2 gives 10 per second;
        /// AnsuzEnvHarshDrainMul of 2.5 would give 12.5.
        /// </summary>
        public const float AnsuzSprintDrainMul = 2f;

        public const float AnsuzEnvHarshDrainMul = 2.5f;

        public const float AnsuzEihwazTravelCostMul = 0.7f;

        public const float AnsuzSprintL4MetersPerSec = 18f;

        public const float AnsuzSprintDecaySeconds = 3.5f;

        public const float AnsuzMarkRadiusMeters = 150f;

        public const float AnsuzMarkDurationSeconds = 40f;

        public const float AnsuzStealthDurationSeconds = 20f;

        public const float AnsuzStealthCooldownSeconds = 10f;

        public const bool AnsuzMarkExcludeBirds = true;

        public const float MannazMarkRadiusMeters = 100f;

        public const float MannazMarkMinRadiusMeters = 50f;

        public const float MannazMarkDurationSeconds = 120f;

        public const float UruzCastEitr = 10f;

        public const float UruzDrainPerExcess = 0.1f;

        public const float UruzEihwazDrainMul = 0.7f;

        public const float UruzEitrPerResistPct = 30f;

        /// <summary>
        /// Equals UruzResistCapL4; the L1–L4 values below rise by 5, from 5 to 20.
        /// </summary>
        public const float UruzResistCapPct = 20f;

        /// <summary>Próg 5%.</summary>
        public const float UruzResistCapL1 = 5f;

        /// <summary>Próg 10%.</summary>
        public const float UruzResistCapL2 = 10f;

        /// <summary>Próg 15%.</summary>
        public const float UruzResistCapL3 = 15f;

        public const float UruzResistCapL4 = 20f;

        /// <summary>
        /// Same 1.5 s as MagiaDispelHold.Seconds, but a separate constant, so changing one leaves
        /// the other unchanged.
        /// </summary>
        public const float UruzDispelHoldSeconds = 1.5f;

        public const float OwnEffectDismissHoldSeconds = 1.5f;

        public const float UruzPourHoldDelaySeconds = 0.6f;

        public const float UruzBlockedDamagePerResistPct = 30f;

        /// <summary>
        /// Pour amounts climb by 5 per level, from 15 at L1 to 30 at L4.
        /// </summary>
        public const float UruzPourL1 = 15f;

        public const float UruzPourL2 = 20f;

        public const float UruzPourL3 = 25f;

        public const float UruzPourL4 = 30f;

        public const float UruzLinkRangeMeters = 10f;

        public const int UruzLinkMaxAllies = 2;

        public const float UruzSoftLandSeconds = 3f;

        public const float UruzL4DamageDealtMul = 1.05f;

        public const float UruzL4ExtraResistPct = 5f;

        public const float UruzZeroCoverageOverweightSeconds = 3f;

        public const float UruzResumeReserveSeconds = 2f;

        public const float UruzWarnReserveSeconds = 5f;

        public const float UruzSpeedDropSeconds = 3f;

        public const float UruzSpeedRecoverSeconds = 1f;

        public const float ThurisazStartWidthMeters = 2f;

        public const float ThurisazWidthStepMeters = 0.5f;

        /// <summary>
        /// The orbit range is 2–12 m, and the 4 m default lies inside it.
        /// </summary>
        public const float ThurisazOrbitMinMeters = 2f;

        public const float ThurisazOrbitMaxMeters = 12f;

        public const float ThurisazOrbitDefaultMeters = 4f;

        public const float ThurisazWallTickSec = 1f;

        public const float ThurisazBondEitrPerSec = 2f;

        public const float ThurisazArcSagittaRatio = 0.1f;

        public const float ThurisazArcSagittaMax = 1.1f;

        public const float ThurisazFriendlyPassRefreshSec = 0.25f;

        public const float ThurisazWaveRadiusMeters = 2.2f;

        public const float ThurisazImmunitySec = 0.85f;

        public const int ThurisazMaxWalls = 4;

        public const float NaudizStartRadiusMeters = 2.5f;

        /// <summary>
        /// Maximum radius grows by 2 m per level, from 4 m at L1 to 10 m at L4. The 7.5 m gap from
        /// the 2.5 m start to the L4 cap equals 5 s at NaudizGrowMetersPerSec.
        /// </summary>
        public const float NaudizMaxRadiusL1 = 4f;

        public const float NaudizMaxRadiusL2 = 6f;

        public const float NaudizMaxRadiusL3 = 8f;

        public const float NaudizMaxRadiusL4 = 10f;

        public const float NaudizGrowMetersPerSec = 1.5f;

        /// <summary>Eitr/s.</summary>
        public const float NaudizDrainL1 = 4f;

        /// <summary>Eitr/s.</summary>
        public const float NaudizDrainL2 = 6f;

        /// <summary>Eitr/s.</summary>
        public const float NaudizDrainL3 = 9f;

        /// <summary>Eitr/s.</summary>
        public const float NaudizDrainL4 = 12f;

        public const float NaudizTickSec = 0.5f;

        public const float NaudizEitrBasePerSec = 2f;

        public const float NaudizEitrPerMeterPerSec = 1f;

        public const float NaudizMinStartEitr = 5f;

        public const float NaudizHealShare = 0.15f;

        /// <summary>
        /// NaudizMaxTargets is 10, while the per-level caps stop at 8, with L3 and L4 equal.
        /// </summary>
        public const int NaudizMaxTargets = 10;

        public const int NaudizMaxTargetsL1 = 4;
        public const int NaudizMaxTargetsL2 = 6;
        public const int NaudizMaxTargetsL3 = 8;
        public const int NaudizMaxTargetsL4 = 8;

        public const float NaudizEitrPerExtraTarget = 0.3f;

        public const float NaudizGlyphDistance = 0.9f;

        public const float NaudizGlyphMaxDistance = 6f;

        public const float NaudizGlyphMaxDistanceL4 = 12f;

        public const float NaudizGlyphWheelStep = 0.5f;

        public const float NaudizGlyphMoveSpeed = 6f;

        public const float NaudizGlyphHeight = 2.15f;

        public const float NaudizGlyphLowHeight = 1.55f;

        public const float NaudizTiwazSlowPct = 0.3f;

        public const float NaudizBondEitrPerSec = 2f;

        public const float NaudizCooldownSec = 1f;

        /// <summary>
        /// PlayerInCircleArea also uses this 0.35, both as its vertical scale and as extra radius,
        /// so changing it changes that test too.
        /// </summary>
        public const float NaudizArmorMaxReduction = 0.35f;

        public const float NaudizArmorHalf = 25f;

        public const float NaudizArmorSlightlyResistant = 5f;

        public const float NaudizArmorResistant = 10f;

        public const float NaudizArmorVeryResistant = 20f;

        /// <summary>
        /// The thresholds rise 5, 10, 20, 30, alongside NaudizArmorHalf at 25.
        /// </summary>
        public const float NaudizArmorImmune = 30f;

        public const float NaudizGlyphWallGap = 0.3f;

        public const bool TiwazSoftGlyphVfx = true;

        public const bool EihwazBodyBubbleEnabled = false;

        /// <summary>
        /// EihwazChargeCircleTier compares against these two: below 0.34 is tier 0, from 0.34 tier
        /// 1 and from 0.67 tier 2.
        /// </summary>
        public const float EihwazChargeTierMid = 0.34f;

        public const float EihwazChargeTierFull = 0.67f;

        public const float EihwazFullRingWidth = 0.008f;

        public const float EihwazFullRingPulse = 0.003f;

        /// <summary>
        /// C# arrays cannot be const, so these three radii are held in a static readonly field.
        /// </summary>
        public static readonly float[] EihwazFullRingRadii = { 0.11f, 0.14f, 0.17f };

        /// <summary>
        /// A negative cost counts as zero; a paid cost of 40 gives a pool of 20.
        /// </summary>
        public static float InitialPoolFromCastCost(float castCostPaid)
        {
            return Mathf.Max(0f, castCostPaid) * InitialPoolFromCastCostFraction;
        }

        /// <summary>
        /// Raises smaller values to 1 m: 0.5 becomes 1, while 3 stays 3.
        /// </summary>
        public static float MinStartRadius(float configuredMeters)
        {
            return Mathf.Max(MinCircleStartRadiusMeters, configuredMeters);
        }

        /// <summary>
        /// The vertical part of the offset is scaled by 0.35 before measuring, and the radius, at
        /// least 1 m, gets 0.35 added. Example: center at the origin, radius 0.5, player at (1.2,
        /// 1, 0): the offset (1.2, 0.35, 0) has length 1.25 against a limit of 1.35, so the result
        /// is true.
        /// </summary>
        public static bool PlayerInCircleArea(Vector3 playerWorld, Vector3 groundCenter,
            float circleRadius)
        {
            Vector3 d = playerWorld - groundCenter;
            d.y *= NaudizArmorMaxReduction;
            float outer = Mathf.Max(MinCircleStartRadiusMeters, circleRadius)
                + NaudizArmorMaxReduction;
            return d.magnitude <= outer;
        }

        public static bool CanPourOrBreak(bool glyphAimedThisCircle,
            Vector3 playerWorld, Vector3 groundCenter, float circleRadius)
        {
            return glyphAimedThisCircle;
        }

        public static int EihwazChargeCircleTier(float charge01)
        {
            // Input is clamped to 0–1 first, so 1.5 gives tier 2, -0.2 gives tier 0 and 0.5 gives
            // tier 1.
            float c = Mathf.Clamp01(charge01);
            if (c >= EihwazChargeTierFull) return 2;
            if (c >= EihwazChargeTierMid) return 1;
            return 0;
        }
    }
}
