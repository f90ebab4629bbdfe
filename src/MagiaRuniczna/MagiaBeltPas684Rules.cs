/*
 * Holds the tuning numbers for each rune passive, keyed by effect ids such as "Mannaz_4", and
 * small pure helpers that apply one modifier to a base value. Each Apply helper returns its input
 * unchanged when its flag is false. When the flag is true it multiplies by a factor, multiplies by
 * one minus a cut, adds a flat bonus, or in one case replaces the value. MagiaBeltPas684 reads
 * several of these constants directly and calls some helpers with a fixed flag, so a change here
 * changes its results as well. SelfTest checks a few helpers against hand-computed results.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Only constants and stateless functions, so any thread or test can call it without setup.
    /// </summary>
    internal static class MagiaBeltPas684Rules
    {
        /// <summary>
        /// Effect ids checked by MagiaBeltPas684 through On. They must match the ids used elsewhere
        /// exactly.
        /// </summary>
        internal const string MannazRadiusId = "Mannaz_1";
        internal const string MannazTtlId = "Mannaz_2";
        internal const string MannazChargeId = "Mannaz_3";
        internal const string MannazWallId = "Mannaz_4";
        /// <summary>
        /// Radius factor for Mannaz_1. For example, 100 becomes 140.
        /// </summary>
        internal const float MannazRadiusMul = 1.40f;
        /// <summary>
        /// Flat seconds added to the duration, not a factor.
        /// </summary>
        internal const float MannazTtlBonusSec = 60f;
        internal const float MannazChargeMul = 0.60f; // Mannaz_3: +40% szybsze ładowanie
        /// <summary>
        /// Duration in seconds of the wall marks. It sets both the per-character mark lifetime and
        /// the expiry time in MagiaBeltPas684.
        /// </summary>
        internal const float MannazWallSec = 10f;

        /// <summary>
        /// The Dance values are returned as they stand by the Dance queries in MagiaBeltPas684. The
        /// two TTL values are seconds: 20 in general and 16 for ulv.
        /// </summary>
        internal const float Dance1HpMul = 1.25f;
        internal const float Dance2TtlBonus = 20f;
        internal const float Dance2UlvBonus = 16f;
        internal const float Dance6CdCut = 0.30f;

        /// <summary>
        /// Each Cut constant is a fraction removed by the helpers as (1 - cut). For example, 0.20
        /// gives a factor of 0.80.
        /// </summary>
        internal const float Shelter8UpkeepCut = 0.20f;
        internal const float Shelter5Range = 40f;
        internal const float Shelter5Cd = 8f;

        internal const float Berkano5CostCut = 0.15f;

        internal const float Isaz3MineMul = 1.15f;
        internal const float Isaz4CostCut = 0.12f;

        internal const float Jeran4Grow = 1.20f;
        internal const float Jeran5CostCut = 0.15f;
        /// <summary>
        /// Shared 1.10 factor. ApplyShelterRadius, ApplyJeranDuration, ApplyRaidhoSus,
        /// ApplyFehuRadius, ApplyIngwaz*, ApplyDagazMinRadius, ApplyGeboCap and ApplyGeboRadius all
        /// multiply by it, so editing it moves all of them at once.
        /// </summary>
        internal const float Jeran6HpMul = 1.10f;
        internal const float Jeran8Chance = 0.10f;

        internal const float Eihwaz7BurdenCut = 0.10f;

        internal const float Kenaz5UpkeepCut = 0.15f;

        internal const float Raidho3RangeMul = 1.15f;
        internal const float Raidho4PortalCut = 0.15f;

        internal const float Fehu4CoalCut = 0.15f;
        internal const float Fehu7StreamCut = 0.10f;

        internal const float Tiwaz5SealMul = 1.20f;
        /// <summary>
        /// Tiwaz4Bonus is added flat by ApplyTiwazKontra. Tiwaz4Window is the seconds that
        /// MagiaBeltPas684.TiwazOnBlock keeps the counter bonus open.
        /// </summary>
        internal const float Tiwaz4Bonus = 0.20f;
        internal const float Tiwaz4Window = 10f;

        internal const float Ansuz3FormCut = 0.10f;
        internal const float Ansuz4BurdenCut = 0.08f;
        internal const float Ansuz5DetectMul = 1.20f;
        internal const float Ansuz6Glide = 0.40f;

        /// <summary>
        /// Turned into multipliers by MagiaBeltPas684: 1 - 0.30 = 0.70 for the order cooldown, and
        /// 1 - 0.20 = 0.80 for the summon cost.
        /// </summary>
        internal const float Algiz2CdCut = 0.30f;
        internal const float Algiz6CostCut = 0.20f;
        internal const float Algiz7FireCut = 0.40f;

        internal const float Uruz3HpDrainCut = 0.25f;
        internal const float Uruz3BurdenCut = 0.10f;

        internal const float Uruz7TeleCut = 0.15f;

        internal const float Thuri6ExtraSpike = 1f;

        /// <summary>
        /// The Naudiz radius value is added, not multiplied. The return value replaces the heal
        /// share outright (see ApplyNaudizHealShare).
        /// </summary>
        internal const float Naudiz4Radius = 0.4f;
        internal const float Naudiz5Return = 0.18f;
        internal const float Naudiz6CostCut = 0.10f;

        internal const float Laguz5WaveCut = 0.18f;
        internal const float Laguz7StormCut = 0.10f;
        internal const float Laguz4RainRange = 6f;

        internal const float Ingwaz4CraftCut = 0.05f;
        internal const float Ingwaz5PoolCut = 0.10f;
        internal const float Ingwaz3Chance = 0.12f;

        internal const float Dagaz6CostCut = 0.15f;
        internal const float Dagaz2Cd = 30f;
        internal const float Dagaz3Bonus = 0.08f;
        internal const float Dagaz3Sec = 8f;

        internal const float Gebo3LossCut = 0.10f;
        internal const float Gebo6ReturnBonus = 0.05f;
        internal const float Gebo7Upkeep = 0.05f;
        internal const float Gebo5Rate = 0.5f;

        internal const float Ehwaz4BondMul = 1.15f;
        internal const float Ehwaz6CostCut = 0.10f;
        internal const float Ehwaz5Range = 5f;
        internal const float Ehwaz5Flee = 3f;
        internal const float Ehwaz5Cd = 20f;

        internal const float Pertho4FillCut = 0.08f;
        internal const float Pertho5BurdenCut = 0.15f;
        internal const float Pertho6Hp = 5f;
        internal const float Pertho6Cd = 90f;

        internal const float Wunjo3TameMul = 1.25f;
        internal const float Wunjo6HowlCut = 0.15f;
        internal const float Wunjo1AnimalRange = 12f;
        internal const float Wunjo4Range = 10f;
        internal const float Wunjo4Sec = 4f;
        internal const float Wunjo4Cd = 20f;

        /// <summary>
        /// Typical helper shape: the flag guards the change, so passing false always gives back
        /// exactly the input value.
        /// </summary>
        internal static float ApplyMannazRadius(float r, bool on)
        {
            if (!on)
            {
                return r;
            }
            return r * MannazRadiusMul;
        }

        /// <summary>
        /// Additive: 120 s becomes 180 s. Adding seconds means short and long base durations gain
        /// the same amount.
        /// </summary>
        internal static float ApplyMannazDuration(float d, bool on)
        {
            if (!on)
            {
                return d;
            }
            return d + MannazTtlBonusSec;
        }

        /// <summary>
        /// A factor below 1 shortens the charge time. For example, 2 s becomes 1.2 s.
        /// </summary>
        internal static float ApplyMannazCharge(float c, bool on)
        {
            if (!on)
            {
                return c;
            }
            return c * MannazChargeMul;
        }

        internal static float ApplyWunjoRange(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyWunjoDuration(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.20f;
        }

        internal static float ApplyWunjoAttract(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.20f;
        }

        /// <summary>
        /// A 15 % cut. For example, 100 becomes 85.
        /// </summary>
        internal static float ApplyWunjoHowlCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Wunjo6HowlCut);
        }

        internal static float ApplyDanceHp(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyDanceTtl(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v + 10f;
        }

        internal static float ApplyDanceCd(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.8f;
        }

        /// <summary>
        /// The factor comes from the shared Jeran6HpMul (1.10), not from a Shelter constant.
        /// </summary>
        internal static float ApplyShelterRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyShelterShell(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            // A 20 % upkeep cut. For example, 50 becomes 40.
            return v * (1f - Shelter8UpkeepCut);
        }

        internal static float ApplyBerkanoEitrPerHp(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Berkano5CostCut);
        }

        internal static float ApplyIsazDigTick(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.85f;
        }

        internal static float ApplyIsazEitrPerSec(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            // The 12 % cut is written inline. It has the same value as Isaz4CostCut but does not
            // read it.
            return v * (1f - 0.12f);
        }

        internal static float ApplyJeranCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Jeran5CostCut);
        }

        internal static float ApplyJeranGrow(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.20f;
        }

        internal static float ApplyJeranDuration(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyJeranRange(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyEihwazCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Eihwaz7BurdenCut);
        }

        internal static float ApplyKenazCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Kenaz5UpkeepCut);
        }

        internal static float ApplyRaidhoSus(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyRaidhoCd(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - 0.15f);
        }

        internal static float ApplyFehuCoal(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Fehu4CoalCut);
        }

        internal static float ApplyFehuRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyFehuCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Fehu7StreamCut);
        }

        internal static float ApplyFehuCharge(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - 0.15f);
        }

        internal static float ApplyTiwazSeal(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Tiwaz5SealMul;
        }

        /// <summary>
        /// Additive: a base of 0.40 becomes 0.60 when active.
        /// </summary>
        internal static float ApplyTiwazKontra(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v + Tiwaz4Bonus;
        }

        internal static float ApplyAnsuzForm(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Ansuz3FormCut);
        }

        internal static float ApplyAnsuzFlap(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Ansuz4BurdenCut);
        }

        internal static float ApplyAnsuzMarkRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Ansuz5DetectMul;
        }

        internal static float ApplyAnsuzSprint(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.05f;
        }

        internal static float ApplyAlgizCd(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.8f;
        }

        internal static float ApplyAlgizCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.9f;
        }

        internal static float ApplyAlgizDuration(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyUruzTele(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.9f;
        }

        internal static float ApplyUruzDrain(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.75f;
        }

        /// <summary>
        /// Adds 0.4 to the radius whatever its size. For example, 3 becomes 3.4.
        /// </summary>
        internal static float ApplyNaudizRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v + Naudiz4Radius;
        }

        /// <summary>
        /// Ignores v when active and returns the fixed 0.18. For example, a base share of 0.15
        /// becomes 0.18 and a base of 0.30 also becomes 0.18.
        /// </summary>
        internal static float ApplyNaudizHealShare(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return Naudiz5Return;
        }

        internal static float ApplyNaudizDrain(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Naudiz6CostCut);
        }

        internal static float ApplyLaguzWave(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.88f;
        }

        internal static float ApplyLaguzRain(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.85f;
        }

        internal static float ApplyLaguzStorm(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Laguz7StormCut);
        }

        internal static float ApplyIngwazPool(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyIngwazRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyIngwazCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.9f;
        }

        internal static float ApplyDagazCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Dagaz6CostCut);
        }

        internal static float ApplyDagazRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyDagazMinRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyGeboCost(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.9f;
        }

        internal static float ApplyGeboCap(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyGeboPour(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 1.15f;
        }

        internal static float ApplyGeboRadius(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Jeran6HpMul;
        }

        internal static float ApplyEhwazHpBonus(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * Ehwaz4BondMul;
        }

        internal static float ApplyEhwazResist(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.85f;
        }

        internal static float ApplyEhwazReserved(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Ehwaz6CostCut);
        }

        internal static float ApplyPerthoFill(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Pertho4FillCut);
        }

        internal static float ApplyPerthoPlace(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * (1f - Pertho5BurdenCut);
        }

        internal static float ApplyPerthoLock(float v, bool on)
        {
            if (!on)
            {
                return v;
            }
            return v * 0.9f;
        }

        /// <summary>
        /// Each case compares against a value worked out by hand. The first mismatch returns false
        /// with a short label in detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            // The 1e-4 tolerance absorbs float rounding. For example, 2 × 0.60 may not equal 1.2
            // exactly.
            if (Math.Abs(ApplyMannazRadius(100f, true) - 140f) > 1e-4f)
            {
                detail = "manraz r";
                return false;
            }
            if (Math.Abs(ApplyMannazCharge(2f, true) - 1.2f) > 1e-4f)
            {
                detail = "manraz c";
                return false;
            }
            if (Math.Abs(ApplyMannazDuration(120f, true) - 180f) > 1e-4f)
            {
                detail = "manraz d";
                return false;
            }
            if (Math.Abs(ApplyWunjoHowlCost(100f, true) - 85f) > 1e-4f)
            {
                detail = "wunjo";
                return false;
            }
            if (Math.Abs(ApplyDanceHp(100f, true) - 115f) > 1e-4f)
            {
                detail = "dance";
                return false;
            }
            if (Math.Abs(ApplyNaudizHealShare(0.15f, true) - 0.18f) > 1e-4f)
            {
                detail = "naudiz";
                return false;
            }
            if (Math.Abs(ApplyPerthoLock(150f, true) - 135f) > 1e-4f)
            {
                detail = "pertho";
                return false;
            }
            if (Math.Abs(ApplyGeboPour(20f, true) - 23f) > 1e-4f)
            {
                detail = "gebo";
                return false;
            }
            // On success detail is null, not "ok", so callers that print it must handle null.
            detail = null;
            return true;
        }
    }
}
