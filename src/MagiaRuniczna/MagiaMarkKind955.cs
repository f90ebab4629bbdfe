/*
 * Sorts creatures into marker kinds and sets the ring style for each marker category. Kind matches
 * prefab names by case-insensitive substring and combines the result with the tamed and hostility
 * flags. The ring helpers pick gold or the category colour and a width, and SelfTest checks both
 * against fixed cases.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    // Marker colour categories: green animals, red enemies, blue Dvergers.
    internal static class MagiaMarkKind955
    {
        /// <summary>
        /// Kind never returns Low; it only gives Calm, Enemy or Animal.
        /// </summary>
        internal const int Low = 0, Calm = 1, Enemy = 2, Animal = 3;

        // PointCatCreatures names the creature-category case; it is painted in its category colour,
        // every other category in warm gold.
        internal const int PointCatCreatures = 0;
        internal const float PointRingWCreature = 0.1f;
        internal const float PointRingWGold = 0.028f;

        // Gentle/huntable wildlife marked as "animal".
        static readonly string[] s_animals = new[] { "Boar", "Piggy", "Deer", "Hare", "Hen", "Chicken" };

        /// <summary>
        /// Matching is by case-insensitive substring, so any prefab whose name contains a listed
        /// word counts, not only exact names; null or empty gives false.
        /// </summary>
        internal static bool IsGentleAnimal(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string m in s_animals)
                if (prefab.IndexOf(m, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        internal static bool IsDverger(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && prefab.IndexOf("Dverger", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Order matters: tamed or gentle animals are Animal even when hostile, so Boar with
        /// enemyOfPlayer still gives Animal. Dvergers are Enemy only when a player is known and
        /// hostile. Any other creature is Enemy when there is no player or it is hostile, and Calm
        /// otherwise.
        /// </summary>
        internal static int Kind(string prefab, bool tamed, bool havePlayer, bool enemyOfPlayer)
        {
            if (tamed || IsGentleAnimal(prefab)) return Animal;
            if (IsDverger(prefab))
            {
                return havePlayer && enemyOfPlayer ? Enemy : Calm;   // Calm => blue
            }
            if (!havePlayer || enemyOfPlayer) return Enemy;
            return Calm;
        }

        // Whether this marker category paints in GOLD (true) or in its category COLOUR (false).
        internal static bool PointRingGold(int cat)
        {
            // Every category number other than PointCatCreatures is gold, including numbers that
            // match no known category.
            return cat != PointCatCreatures;
        }

        // Ring width for the category: creature layers wider, gold layers thinner.
        internal static float PointRingW(int cat)
        {
            return PointRingGold(cat) ? PointRingWGold : PointRingWCreature;
        }

        /// <summary>
        /// Returns false with a reason in d at the first failed case; only full success sets the
        /// summary string.
        /// </summary>
        internal static bool SelfTest(out string d)
        {
            d = "";
            if (PointRingGold(PointCatCreatures) || PointRingW(PointCatCreatures) < 0.09f)
            {
                d = "creature zone has gold ring";
                return false;
            }
            if (!PointRingGold(1) || !PointRingGold(2) || !PointRingGold(3) || PointRingW(1) > 0.04f)
            {
                d = "ores/places/stones without thin gold ring";
                return false;
            }
            if (Kind("Boar", false, true, true) != Animal || Kind("Deer", false, true, false) != Animal || Kind("Hen", false, true, false) != Animal)
            {
                d = "animals != green";
                return false;
            }
            if (Kind("Dverger", false, true, false) != Calm || Kind("DvergerMage", false, true, false) != Calm)
            {
                d = "dvergr != blue";
                return false;
            }
            if (Kind("Greyling", false, true, true) != Enemy || Kind("Skeleton", false, true, true) != Enemy)
            {
                d = "enemy != red";
                return false;
            }
            if (Kind("Wolf", true, true, false) != Animal)
            {
                d = "tamed != green";
                return false;
            }
            d = "creatures->category colour, items->gold; Boar/Deer->green, Dverger->blue, Greyling/Skeleton->red";
            return true;
        }
    }
}
