/*
 * Pure harvesting rules with no game state. Harvesting happens only when a pickable exists, is
 * ripe, is not a theft, and is not on a player piece. The planted variant lets player pieces
 * through when plantedOk is set. OwnerPick pays only the first request against a shared flag.
 * TotalDrops and HarvestsInFlight replay repeated requests or frames to show that only one counts.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaHarvestRules
    {
        internal enum Act
        {
            None,
            Harvest
        }

        internal static Act Decide(bool hasPickable, bool ripe, bool theft, bool playerPiece)
        {
            if (!hasPickable || !ripe || theft || playerPiece) return Act.None;
            return Act.Harvest;
        }

        internal static Act DecidePlanted(bool hasPickable, bool ripe, bool theft, bool playerPiece, bool plantedOk)
        {
            // A player piece blocks the harvest only when plantedOk is false. Every other
            // condition still applies.
            return Decide(hasPickable, ripe, theft, playerPiece && !plantedOk);
        }

        /// <summary>
        /// The first call sets picked and returns amount, with a negative amount turned into 0.
        /// Later calls return 0.
        /// </summary>
        internal static int OwnerPick(ref bool picked, int amount)
        {
            if (picked) return 0;
            picked = true;
            return amount < 0 ? 0 : amount;
        }

        /// <summary>
        /// Every request shares one flag, so TotalDrops(3, 5) returns 5, not 15.
        /// </summary>
        internal static int TotalDrops(int requests, int amount)
        {
            bool picked = false;
            int total = 0;
            for (int i = 0; i < requests; i++) total += OwnerPick(ref picked, amount);
            return total;
        }

        /// <summary>
        /// A fixed key in the set stands for one in-flight harvest. The result is 1 when
        /// ripeAtStart is true and frames is positive, and 0 otherwise.
        /// </summary>
        internal static int HarvestsInFlight(int frames, bool ripeAtStart)
        {
            var coalesced = new HashSet<int>();
            int ran = 0;
            for (int f = 0; f < frames; f++)
            {
                if (coalesced.Contains(7) || Decide(true, ripeAtStart, false, false) != Act.Harvest) continue;
                coalesced.Add(7);
                ran++;
            }
            return ran;
        }
    }
}
