/*
 * Pure predicates that decide which inventory items the book may absorb as runes. A self-test
 * checks the rule on fixed cases and returns a message.
 */
using System;

namespace MagiaRuniczna;

/// <summary>Non-Unity predicates for book absorb/spawn policy.</summary>
internal static class MagiaBookRules956
{
    /// <summary>
    /// Item type names that block conversion even for rune items. "Tool" is listed, but MayConvert
    /// lets it through before this lookup.
    /// </summary>
    private static readonly string[] NotRune = new[]
    {
        "Consumable", "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft",
        "Bow", "Shield", "Torch", "Helmet", "Chest", "Legs", "Shoulder", "Hands",
        "Utility", "Trinket", "Ammo", "AmmoNonEquipable", "Fish",
        "Tool", "Material", "Customization", "Misc"
    };

    /// <summary>Tylko prawdziwe runy (także typy Tool); Tool bez tokenu i nie-runy zostają w plecaku.</summary>
    internal static bool MayConvert(bool isRuneItem, string itemType)
    {
        if (!isRuneItem) return false;
        if (string.Equals(itemType, "Tool", StringComparison.Ordinal)) return true;
        // A null itemType becomes "" and, since "" is not in the list, is allowed. For example,
        // (true, "Shield") finds Shield and returns false, while (true, "Tool") already returned
        // true above.
        return Array.IndexOf(NotRune, itemType ?? "") < 0;
    }

    internal static bool SelfTest(out string d)
    {
        bool ok = !MayConvert(false, "Shield") && !MayConvert(false, "Consumable")
            && !MayConvert(false, "Bow") && !MayConvert(false, "Tool")
            && !MayConvert(false, "Material")
            && MayConvert(true, "Tool") && !MayConvert(true, "Consumable")
            && !MayConvert(true, "Shield");
        d = ok
            ? "Księga: tylko prawdziwe runy (także typ Tool); Tool bez tokenu i nie-runy zostają w plecaku"
            : "reguła Księgi nadal wchłania Tool bez tokenu albo nie-runę";
        return ok;
    }
}
