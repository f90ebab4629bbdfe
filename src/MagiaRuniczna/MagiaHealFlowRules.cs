/*
 * Gives the heal payment base: want times eph times synMul in single-rate mode, legacyCost
 * otherwise.
 */
namespace MagiaRuniczna
{
    internal static class MagiaHealFlowRules
    {
        internal const string SingleRateKey = "LeczenieJednoMnozenieV1";

        internal static float PayBase(bool singleRate, float want, float eph, float synMul, float legacyCost)
        {
            return singleRate ? want * (eph * synMul) : legacyCost;
        }
    }
}
