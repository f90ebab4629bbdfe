/*
 * Picks the distance between a client and the converter from two optional sources, a peer distance
 * and a player-list distance. Resolve_NEW uses the peer distance when found, otherwise the
 * player-list distance, otherwise positive infinity. Resolve_OLD looks only at the peer and
 * returns infinity without it. SelfTest checks both against fixed inputs.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Odległość klienta do przetwornika: gdy brak peera, użyj odległości z listy graczy.
    /// </summary>
    internal static class MagiaConverterDistanceRules
    {
        /// <summary>Stare zachowanie: brak peera dawał nieskończoną odległość.</summary>
        internal static bool PeerNullMeansInfinity_OLD => true;
        internal static bool PreferPlayerListWhenPeerNull_NEW => true;

        /// <summary>
        /// Both player-list arguments are ignored.
        /// </summary>
        internal static float Resolve_OLD(bool peerFound, float peerDist, bool playerFound, float playerDist)
        {
            if (!peerFound)
                return float.PositiveInfinity;
            return peerDist;
        }

        internal static float Resolve_NEW(
            bool peerFound,
            float peerDist,
            bool playerFound,
            float playerDist)
        {
            if (peerFound)
                return peerDist;
            if (playerFound)
                return playerDist;
            return float.PositiveInfinity;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // Both flags are constant true, so this check fails only if their values are changed.
            if (!PeerNullMeansInfinity_OLD || !PreferPlayerListWhenPeerNull_NEW)
            {
                detail = "flags";
                return false;
            }
            // With the peer missing and the player found at 3, Resolve_OLD must give infinity and
            // Resolve_NEW must give 3. With neither found, Resolve_NEW must also give infinity.
            float o = Resolve_OLD(false, 3f, true, 3f);
            float n = Resolve_NEW(false, 3f, true, 3f);
            if (!float.IsPositiveInfinity(o))
            {
                detail = "OLD not inf";
                return false;
            }
            if (Math.Abs(n - 3f) > 0.01f)
            {
                detail = "NEW player dist";
                return false;
            }
            if (!float.IsPositiveInfinity(Resolve_NEW(false, 0f, false, 0f)))
            {
                detail = "NEW none";
                return false;
            }
            detail = "ok783 FAIL-old peerNull=inf PASS-new PlayerList";
            return true;
        }
    }
}
