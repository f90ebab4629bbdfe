namespace MagiaRuniczna
{
    // Wybór kosztu wyjściowego: przy pojedynczym mnożeniu koszt bazowy,
    // w przeciwnym razie dawny koszt.
    internal static class MagiaSwarmCostRules
    {
        internal const string SingleRateKey = "RojJednoMnozenieV1";

        /// <summary>
        /// The flag picks which stored cost to pay; no arithmetic is done on either value.
        /// </summary>
        internal static float PayBase(bool singleRate, float baseCost, float legacyCost)
        {
            if (!singleRate) return legacyCost;
            return baseCost;
        }
    }
}
