/*
 * RealPaid is zero when nothing was paid; otherwise it is the base cost times the world rate, with
 * a negative rate clamped to zero. RefundAmount returns that real amount for exact refunds and the
 * bare base cost otherwise.
 */
namespace MagiaRuniczna
{
    /// <summary>Zwrot kosztu kruka z mnożnikiem świata.</summary>
    internal static class MagiaRavenRefundRules
    {
        internal const string ExactRefundKey = "KrukZwrotZMnoznikiemV1";

        internal static float RealPaid(bool paid, float baseCost, float worldRate)
        {
            if (!paid) return 0f;
            return baseCost * (worldRate < 0f ? 0f : worldRate);
        }

        internal static float RefundAmount(bool exact, float baseCost, float realPaid)
        {
            return exact ? realPaid : baseCost;
        }
    }
}
