/*
 * Accept admits a sender only when it was found and its distance is at most maxDist; a distance
 * exactly equal to maxDist is accepted.
 */
namespace MagiaRuniczna
{
    internal static class LmbSenderRules818
    {
        internal const float Slack = 15f;

        internal static bool Accept_OLD(bool senderFound, float dist,
            float maxDist)
        {
            return true;
        }

        internal static bool Accept(bool senderFound, float dist, float maxDist)
        {
            return senderFound && dist <= maxDist;
        }
    }
}
