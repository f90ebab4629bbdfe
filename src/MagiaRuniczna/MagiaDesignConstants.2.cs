/*
 * Holds shared tuning numbers for the rune magic, most of them compile-time constants grouped by
 * rune, plus a few small helpers that turn those numbers into results. The helpers are pure
 * functions: they derive a zone's starting pool from the EITR paid, raise a configured start
 * radius to the minimum, test whether a player stands inside a circle with vertical distance
 * scaled down, gate pouring and breaking on glyph aim, and map a 0–1 charge to an Eihwaz tier. No
 * state is kept, so the helpers can be called in any order.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wspólne liczby projektu magii run.
    /// </summary>
    public static class MagiaDesignConstants
    {
        /// <summary>Glify = interakcje z kołem.</summary>
        public const bool GlyphInteractionsOnly = true;

        /// <summary>Minimalny promień strefy przy starcie; większa wartość z konfiguracji wygrywa.</summary>
        public const float MinCircleStartRadiusMeters = 1f;

        /// <summary>Start strefy = zapłacone EITR × 0.5.</summary>
        public const float InitialPoolFromCastCostFraction = 0.5f;

        /// <summary>
        /// A fixed EITR amount that does not depend on the cast cost, unlike the value computed by
        /// InitialPoolFromCastCost.
        /// </summary>
        public const float KenazTiwazInitialPoolEitr = 100f;

        /// <summary>Grafika bondu wyłączona.</summary>
        public const bool BondGraphicsEnabled = false;

        // ============================================================
        // AnsuzHuginn
        // ============================================================
        public const float AnsuzCruiseDrainPerSec = 5f;
        public const float AnsuzSprintDrainMul = 2f;
        public const float AnsuzEnvHarshDrainMul = 2.5f;
        public const float AnsuzEihwazTravelCostMul = 0.7f;
        public const float AnsuzSprintL4MetersPerSec = 18f;
        public const float AnsuzSprintDecaySeconds = 3.5f;

        /// <summary>
        /// The Ansuz mark covers a larger radius than the Mannaz mark (150 m against 100 m) but
        /// lasts a third as long (40 s against 120 s).
        /// </summary>
        public const float AnsuzMarkRadiusMeters = 150f;
        public const float AnsuzMarkDurationSeconds = 40f;
        public const float AnsuzStealthDurationSeconds = 20f;
        public const float AnsuzStealthCooldownSeconds = 10f;
        public const bool AnsuzMarkExcludeBirds = true;

        // ============================================================
        // MannazSjon
        // ============================================================
        public const float MannazMarkRadiusMeters = 100f;
        /// <summary>
        /// Sets the lower radius bound for the Mannaz mark, half of MannazMarkRadiusMeters.
        /// </summary>
        public const float MannazMarkMinRadiusMeters = 50f;
        public const float MannazMarkDurationSeconds = 120f;

        // ============================================================
        // UruzBjorn
        // ============================================================
        public const float UruzCastEitr = 10f;

        public const float UruzDrainPerExcess = 0.1f;
        public const float UruzEihwazDrainMul = 0.7f;
        public const float UruzEitrPerResistPct = 30f;
        public const float UruzResistCapPct = 20f;
        /// <summary>
        /// Per-level resistance caps step up by 5 points; level 4 equals UruzResistCapPct, so the
        /// top level reaches the overall cap of 20.
        /// </summary>
        public const float UruzResistCapL1 = 5f;
        public const float UruzResistCapL2 = 10f;
        public const float UruzResistCapL3 = 15f;
        public const float UruzResistCapL4 = 20f;

        /// <summary>Czas ciągłego celowania w aktywny ochraniacz Uruza potrzebny do jego wyłączenia.</summary>
        public const float UruzDispelHoldSeconds = 1.5f;

        /// <summary>Czas ciągłego celowania w aktywny własny efekt moda potrzebny do jego zdjęcia.</summary>
        public const float OwnEffectDismissHoldSeconds = 1.5f;
        /// <summary>Opóźnienie wylania przy ciągłym celowaniu.</summary>
        public const float UruzPourHoldDelaySeconds = 0.6f;

        public const float UruzBlockedDamagePerResistPct = 30f;
        /// <summary>
        /// Pour amounts per level step up by 5, from 15 at level 1 to 30 at level 4.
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

        // ============================================================
        // ThurisazThorn
        // ============================================================
        public const float ThurisazStartWidthMeters = 2f;
        public const float ThurisazWidthStepMeters = 0.5f;
        public const float ThurisazOrbitMinMeters = 2f;
        public const float ThurisazOrbitMaxMeters = 12f;
        /// <summary>
        /// The default orbit of 4 m lies inside the 2–12 m range given by the two constants above.
        /// </summary>
        public const float ThurisazOrbitDefaultMeters = 4f;
        public const float ThurisazWallTickSec = 1f;
        public const float ThurisazBondEitrPerSec = 2f;
        public const float ThurisazArcSagittaRatio = 0.1f;
        public const float ThurisazArcSagittaMax = 1.1f;
        public const float ThurisazFriendlyPassRefreshSec = 0.25f;
        public const float ThurisazWaveRadiusMeters = 2.2f;
        public const float ThurisazImmunitySec = 0.85f;
        public const int ThurisazMaxWalls = 4;

        // ============================================================
        // NaudizBrand
        // ============================================================
        public const float NaudizStartRadiusMeters = 2.5f;
        /// <summary>
        /// Maximum radii grow by 2 m per level, from 4 to 10. Starting at NaudizStartRadiusMeters
        /// of 2.5 m, the gap to the level-1 maximum is 1.5 m, one second at NaudizGrowMetersPerSec.
        /// </summary>
        public const float NaudizMaxRadiusL1 = 4f;
        public const float NaudizMaxRadiusL2 = 6f;
        public const float NaudizMaxRadiusL3 = 8f;
        public const float NaudizMaxRadiusL4 = 10f;
        public const float NaudizGrowMetersPerSec = 1.5f;
        public const float NaudizDrainL1 = 4f;
        public const float NaudizDrainL2 = 6f;
        public const float NaudizDrainL3 = 9f;
        public const float NaudizDrainL4 = 12f;
        public const float NaudizTickSec = 0.5f;
        public const float NaudizEitrBasePerSec = 2f;
        public const float NaudizEitrPerMeterPerSec = 1f;
        public const float NaudizMinStartEitr = 5f;
        public const float NaudizHealShare = 0.15f;
        public const int NaudizMaxTargets = 10;
        /// <summary>
        /// Per-level target limits run 4, 6, 8, 8; levels 3 and 4 share the same value, and all
        /// stay below NaudizMaxTargets of 10.
        /// </summary>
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
        public const float NaudizArmorMaxReduction = 0.35f;
        public const float NaudizArmorHalf = 25f;
        /// <summary>
        /// Armor thresholds rise in order: 5, 10, 20, 30 for the immune tier.
        /// </summary>
        public const float NaudizArmorSlightlyResistant = 5f;
        public const float NaudizArmorResistant = 10f;
        public const float NaudizArmorVeryResistant = 20f;
        public const float NaudizArmorImmune = 30f;
        public const float NaudizGlyphWallGap = 0.3f;

        /// <summary>
        /// Miękkie VFX glifu Tiwaz włączone; bańka wokół ciała przy Eihwaz wyłączona.
        /// </summary>
        public const bool TiwazSoftGlyphVfx = true;
        public const bool EihwazBodyBubbleEnabled = false;

        // ============================================================
        // EihwazLodur
        // ============================================================
        public const float EihwazChargeTierMid = 0.34f;
        /// <summary>
        /// Together with EihwazChargeTierMid these split the 0–1 charge range into rough thirds for
        /// EihwazChargeCircleTier.
        /// </summary>
        public const float EihwazChargeTierFull = 0.67f;
        /// <summary>
        /// Three ring radii in ascending order, one per ring.
        /// </summary>
        public static readonly float[] EihwazFullRingRadii = { 0.11f, 0.14f, 0.17f };  // 3 obrączki
        public const float EihwazFullRingWidth = 0.008f;
        public const float EihwazFullRingPulse = 0.003f;

        public static float InitialPoolFromCastCost(float castCostPaid)
        {
            // A negative cost is clamped to zero before scaling; 40 paid gives a pool of 20, and
            // −5 gives 0.
            return Mathf.Max(0f, castCostPaid) * InitialPoolFromCastCostFraction;
        }

        public static float MinStartRadius(float configuredMeters)
        {
            // A configured radius below 1 m is raised to 1 m; 0.5 becomes 1 and 3 stays 3.
            return Mathf.Max(MinCircleStartRadiusMeters, configuredMeters);
        }

        /// <summary>Gracz w strefie dysku; pion liczony z wagą 0.35.</summary>
        public static bool PlayerInCircleArea(Vector3 playerWorld, Vector3 groundCenter, float circleRadius)
        {
            Vector3 delta = playerWorld - groundCenter;
            // Scaling the vertical offset by 0.35 lets a player above or below the disc still
            // count as inside; a 2 m height difference counts as 0.7 m.
            delta.y *= 0.35f;
            // The radius is first raised to the 1 m minimum, then given a 0.35 m margin. With a
            // radius of 3 the limit is 3.35, so a player 3 m away horizontally and 1 m up gives
            // about 3.02 and is inside.
            float limit = Mathf.Max(MinCircleStartRadiusMeters, circleRadius) + 0.35f;
            return delta.magnitude <= limit;
        }

        /// <summary>Wylanie i rozbicie strefy wyłącznie podczas ciągłego celowania w glif przypisany do tego koła.</summary>
        public static bool CanPourOrBreak(bool glyphAimedThisCircle, Vector3 playerWorld, Vector3 groundCenter, float circleRadius)
        {
            return glyphAimedThisCircle;
        }

        /// <summary>
        /// Stopień naładowania Eihwaza: 0 = brak, 1 = od EihwazChargeTierMid,
        /// 2 = od EihwazChargeTierFull.
        /// </summary>
        public static int EihwazChargeCircleTier(float charge01)
        {
            // Clamping keeps out-of-range input on the scale: 1.3 becomes 1 and gives tier 2, and
            // a negative charge gives tier 0.
            float c = Mathf.Clamp01(charge01);
            // The full tier must be checked before the middle one; in the other order every charge
            // at or above 0.67 would also pass the 0.34 test and return 1. For example, 0.5 gives
            // tier 1 and 0.67 gives tier 2.
            if (c >= EihwazChargeTierFull) return 2;
            if (c >= EihwazChargeTierMid) return 1;
            return 0;
        }


    }
}
