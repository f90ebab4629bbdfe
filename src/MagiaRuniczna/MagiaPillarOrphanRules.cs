/*
 * Two pure predicates. SlotTracks needs the same circle object, a set rune and no suspension.
 * IsOrphan holds when a pillar is anchored near and none tracks it.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaPillarOrphanRules
    {
        internal static bool SlotTracks(bool sameCircleObject, bool runeSet, bool suspended)
        {
            return sameCircleObject && runeSet && !suspended;
        }

        internal static bool IsOrphan(bool pillarAnchoredNear, int livePillarsTracking)
        {
            return pillarAnchoredNear && livePillarsTracking <= 0;
        }
    }
}
