/*
 * Returns a reason text when summoning should be refused because the player is inside a covering
 * shelter zone, otherwise null. A missing config entry counts as enabled, and any exception is
 * logged and yields null.
 */
using Jotunn.Utils;
using RuneOfShelter;

namespace MagiaRuniczna
{
    public static class ShelterDazeGate
    {
        public static string SummonBlockReason(Player p)
        {
            try
            {
                var blockInside = RuneOfShelterPlugin.BlockSummonsInside;
                if (blockInside == null || blockInside.Value)
                {
                    int coveringIndex;
                    if (ShelterZone.FindCovering(p, out coveringIndex) != null)
                        return "W bańce Othala nie można przywoływać";
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("ShelterDazeGate.SummonBlockReason#1", ex); }
            return null;
        }
    }
}
