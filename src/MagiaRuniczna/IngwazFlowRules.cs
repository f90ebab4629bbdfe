/*
 * Pure rules for a sign fed from a pool. Tier turns the pool against its capacity into one of four
 * ordered levels, and the On checks compare that level. As the pool drains, comfort stops first,
 * then repair and free material, then support. Support also outlasts an empty pool for a grace
 * period, tracked by the caller's emptySince timestamp, where a negative value means no timestamp.
 * Costs are computed per step from delta time and piece counts, with caps and a reserve. Most
 * float inputs pass through Fin, so NaN and infinity become 0.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Zasady znaku Ingwaza zasilanego z puli: od 25% pojemności działa wszystko (komfort bez opłaty),
    /// od 10% łatanie i darmowy materiał, powyżej zera samo podtrzymanie, a po opróżnieniu jeszcze chwila łaski.
    /// Poza działającym znakiem budowle powoli niszczeją.
    /// </summary>
    internal static class IngwazFlowRules
    {
        /// <summary>
        /// Percent thresholds for Tier, checked by AtLeastPct. ComfortFloor and RepairFloor hold
        /// the same thresholds as fractions.
        /// </summary>
        internal const int ComfortPct = 25;
        internal const int RepairPct = 10;
        internal const float ComfortFloor = 0.25f;
        internal const float RepairFloor = 0.1f;
        /// <summary>
        /// Below the repair threshold, a pool must exceed this amount to count as supporting rather
        /// than empty.
        /// </summary>
        internal const float EmptyAt = 0.05f;
        internal const float SupportGraceSec = 10f;
        /// <summary>
        /// Free material costs 0.25 Y per unit; support costs 0.001 Y per piece per second.
        /// </summary>
        internal const float FreePerUnit = 0.25f;
        internal const float SupportPerPieceSec = 0.001f;
        /// <summary>Komfort bez opłaty za spoczynek.
        /// </summary>
        internal const float IdlePerSec603 = 0f;
        /// <summary>Wartość V1, migrowana.</summary>
        internal const float OldIdlePerSec = 0.35f;
        /// <summary>
        /// Key pair for the idle rate; IdleMigrate turns a V1 value into its V2 value.
        /// </summary>
        internal const string IdleKeyV1 = "ZuzycieSpoczynkuEitrNaSekundeV1";
        internal const string IdleKeyV2 = "ZuzycieSpoczynkuEitrNaSekundeV2";
        /// <summary>Niszczenie nieutrzymywanych budowli: procent maksymalnej wytrzymałości na minutę.
        /// </summary>
        internal const float DecayPctPerMin = 0.5f;
        /// <summary>
        /// Decay never takes health below 1, and health already at or below 1 is left alone.
        /// </summary>
        internal const float DecayMinHealth = 1f;
        internal const string ZFree = "ingwaz_free";
        /// <summary>
        /// Tiers are ordered integers, so the On checks can compare them with &gt;= and &lt;=.
        /// </summary>
        internal const int TierEmpty = 0;
        internal const int TierSupport = 1;
        internal const int TierRepair = 2;
        internal const int TierAll = 3;
        /// <summary>
        /// Repair may spend only the part of the pool above 30% of capacity.
        /// </summary>
        internal const int RepairReservePct = 30;
        /// <summary>Najwyżej tyle Y/s idzie na łatanie.
        /// </summary>
        internal const float RepairMaxPerSec = 2f;
        /// <summary>
        /// Ceiling on support cost in Y/s, applied by SupportCostCapped.
        /// </summary>
        internal const float SupportMaxPerSec = 0.5f;

        internal static bool AtLeastPct(float pool, float cap, int pct)
        {
            // Compares pool × 100 with cap × pct in double, with a tolerance of a millionth of
            // cap. Example at 25% of 300: a pool of 75 passes and 74 does not.
            return pool * 100.0 >= (double)cap * pct - 1e-6 * cap;
        }

        /// <summary>Migracja komfortu V1 → V2: stara wartość 0,35 zamienia się na 0, inne zostają (nieujemne).
        /// </summary>
        internal static float IdleMigrate(float v1)
        {
            // NaN, infinity and negative values all become 0.
            return Math.Abs(Fin(v1) - OldIdlePerSec) < 0.0001f ? 0f : Math.Max(0f, Fin(v1));
        }

        internal static float RepairCost(float costPerStep, float healStep, float healed)
        {
            // Cost is proportional to the amount healed, capped at one full step. With a cost of 1
            // per 25 healed, healing 2 costs 0.08. A non-positive healStep costs nothing.
            return healStep <= 0f
                ? 0f
                : Math.Max(0f, Fin(costPerStep)) * Math.Max(0f, Math.Min(Fin(healed), healStep)) / healStep;
        }

        /// <summary>W zasięgu łatającego znaku Ingwaza budowla nie niszczeje, poza nim tak.
        /// </summary>
        internal static bool Decays(bool coveredByRepairingSign)
        {
            return !coveredByRepairingSign;
        }

        internal static int Tier(float pool, float cap)
        {
            pool = Fin(pool);
            // Capacity is floored at 1, so a zero, negative or NaN capacity acts as 1, and any
            // pool of at least 0.25 then gives TierAll.
            cap = Math.Max(1f, Fin(cap));
            if (AtLeastPct(pool, cap, ComfortPct)) return TierAll;
            if (AtLeastPct(pool, cap, RepairPct)) return TierRepair;
            // Example with capacity 100: a pool of 24.99 gives repair, 9.99 gives support, and
            // only 0.05 or less is empty.
            return pool > EmptyAt ? TierSupport : TierEmpty;
        }

        internal static bool ComfortOn(int tier)
        {
            return tier >= TierAll;
        }

        internal static bool RepairOn(int tier)
        {
            return tier >= TierRepair;
        }

        internal static bool FreeOn(int tier)
        {
            // Free material shares the repair threshold.
            return tier >= TierRepair;
        }

        /// <summary>Podtrzymanie gaśnie ostatnie; po opróżnieniu puli trwa jeszcze SupportGraceSec s łaski.
        /// </summary>
        internal static bool SupportOn(int tier, float emptySince, float now)
        {
            // Example at 100 s: a pool empty since 95 s still has support, while one empty since
            // 89 s does not.
            return tier >= TierSupport || emptySince < 0f || now - emptySince < SupportGraceSec;
        }

        /// <summary>Ostrzeżenie, gdy działa już tylko podtrzymanie albo nic.
        /// </summary>
        internal static bool Warn(int tier)
        {
            return tier <= TierSupport;
        }

        internal static float GraceLeft(float emptySince, float now)
        {
            // With no empty timestamp the full 10 s is reported; otherwise the remainder, never
            // below 0.
            return emptySince < 0f ? SupportGraceSec : Math.Max(0f, SupportGraceSec - (now - emptySince));
        }

        internal static float FreeCost(int units)
        {
            // Negative unit counts cost nothing; 10 units cost 2.5 Y.
            return Math.Max(0, units) * FreePerUnit;
        }

        internal static bool FreeAllowed(float pool, float cap, int units)
        {
            // Needs the repair tier and enough pool for the whole batch. A pool of 31 out of 300
            // reaches repair, but 200 units cost 50 Y, so they are refused.
            return FreeOn(Tier(pool, cap)) && Fin(pool) >= FreeCost(units);
        }

        /// <summary>Na łatanie idzie tylko nadwyżka puli ponad RepairReservePct% pojemności,
        /// najwyżej RepairMaxPerSec Y/s.
        /// </summary>
        internal static float RepairBudget(float pool, float cap)
        {
            pool = Fin(pool);
            cap = Math.Max(1f, Fin(cap));
            // Per-second ceiling taken from the pool above the reserve. Out of 300, a pool of 91
            // leaves 1 Y/s, 80 leaves none, and a full 300 is capped at 2.
            return Math.Max(0f, Math.Min(RepairMaxPerSec, pool - cap * RepairReservePct / 100f));
        }

        internal static float SupportCostCapped(int pieces, float dt)
        {
            // Example: 5000 pieces over 1 s would cost 5 Y, but the cost is capped at 0.5.
            return Math.Min(SupportMaxPerSec * Math.Max(0f, Fin(dt)), SupportCost(pieces, dt));
        }

        internal static float SupportCost(int pieces, float dt)
        {
            return Math.Max(0, pieces) * SupportPerPieceSec * Math.Max(0f, Fin(dt));
        }

        internal static float DecayStep(float health, float max, float dtSec)
        {
            health = Fin(health);
            max = Math.Max(1f, Fin(max));
            if (health <= DecayMinHealth) return health;
            // Loses 0.5% of max per minute, prorated by dtSec. With max 1000, 60 s takes 1000 down
            // to 995; health of 1.5 over 600 s stops at 1.
            return Math.Max(DecayMinHealth, health - max * DecayPctPerMin / 100f * Math.Max(0f, Fin(dtSec)) / 60f);
        }

        private static float Fin(float v)
        {
            // Non-finite values become 0, so NaN never reaches a comparison or a product.
            return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
        }

        internal static bool SelfTest(out string detail)
        {
            // Groups are checked in sequence, and fail keeps only the name of the first group that
            // fails.
            string fail = null;
            if (Tier(300f, 300f) != TierAll || Tier(75f, 300f) != TierAll
                || Tier(74f, 300f) != TierRepair || Tier(30f, 300f) != TierRepair
                || Tier(29f, 300f) != TierSupport || Tier(0f, 300f) != TierEmpty
                || Tier(float.NaN, 300f) != TierEmpty || Tier(SupportGraceSec, 100f) != TierRepair
                || Tier(25f, 100f) != TierAll || Tier(100f, 1000f) != TierRepair
                || Tier(250f, 1000f) != TierAll || Tier(24.99f, 100f) != TierRepair
                || Tier(9.99f, 100f) != TierSupport
                || !AtLeastPct(30f, 300f, RepairPct) || !AtLeastPct(75f, 300f, ComfortPct)
                || AtLeastPct(29.9f, 300f, RepairPct))
                fail = "progi";
            else if (ComfortOn(TierRepair) || !RepairOn(TierRepair) || RepairOn(TierSupport)
                || FreeOn(TierSupport) || !ComfortOn(TierAll))
                fail = "kolejność gaszenia (komfort, łatanie, podtrzymanie)";
            else if (!SupportOn(TierSupport, -1f, 100f) || !SupportOn(TierEmpty, 95f, 100f)
                || SupportOn(TierEmpty, 89f, 100f) || !Warn(TierSupport) || Warn(TierRepair))
                fail = "podtrzymanie na końcu z łaską " + SupportGraceSec + " s";
            else if (FreeCost(RepairPct) != 2.5f || !FreeAllowed(300f, 300f, RepairPct)
                || FreeAllowed(29f, 300f, 1) || FreeAllowed(31f, 300f, 200))
                fail = "darmowy materiał";
            else if (Math.Abs(SupportCost(100, 1f) - RepairFloor) > 0.0001f)
                fail = "podtrzymanie";
            else if (RepairBudget(80f, 300f) != 0f || RepairBudget(300f, 300f) != RepairMaxPerSec
                || Math.Abs(RepairBudget(91f, 300f) - 1f) > SupportPerPieceSec
                || SupportCostCapped(5000, 1f) != SupportMaxPerSec)
                fail = "rezerwa puli (łatanie/podtrzymanie nie zjadają darmowego budowania)";
            else if (IdleMigrate(OldIdlePerSec) != 0f || IdleMigrate(1f) != 1f)
                fail = "komfort bez opłaty (migracja V1 → V2)";
            else if (Math.Abs(RepairCost(1f, 25f, 2f) - 0.08f) > 0.0001f
                || Math.Abs(RepairCost(1f, 25f, 25f) - 1f) > 0.0001f
                || RepairCost(1f, 0f, 5f) != 0f || Decays(true) || !Decays(false))
                fail = "łatanie za naprawioną wytrzymałość";
            else if (Math.Abs(DecayStep(1000f, 1000f, 60f) - 995f) > SupportPerPieceSec
                || DecayStep(1.5f, 1000f, 600f) != DecayMinHealth || DecayStep(0.5f, 1000f, 60f) != 0.5f)
                fail = "niszczenie";
            // Without a failure, detail holds a summary of the rules and the method returns true.
            detail = fail ?? "komfort ≥25% (bez opłaty), łatanie i darmowy materiał ≥10%, podtrzymanie do zera + 10 s; 0,25 Y za sztukę, 0,001 Y/s za kawałek (raz na sekundę), łatanie 1 Y za 25 wytrzymałości, niszczenie 0,5%/min tylko poza działającym znakiem";
            return fail == null;
        }
    }
}
