/*
 * Decides whether a rune may go into the trinket slot: a Valheim trinket in the slot always wins
 * and forces the rune jewelry off. Otherwise an empty slot or one already holding the rune may be
 * written.
 */
namespace MagiaRuniczna;

internal static class MagiaJewelry4166Rules
{
    internal static bool MayWriteTrinketSlot(bool slotEmpty, bool slotHoldsRune, bool slotHoldsVanillaTrinket)
    {
        if (slotHoldsVanillaTrinket) return false;
        return slotEmpty | slotHoldsRune;
    }

    internal static bool ShouldUnequipRuneJewelry(bool slotHoldsVanillaTrinket)
    {
        return slotHoldsVanillaTrinket;
    }

    /// <summary>
    /// Checks the four slot cases and the unequip rule, and on the first mismatch returns false
    /// with its reason in why.
    /// </summary>
    internal static bool SelfTest(out string why)
    {
        if (!MayWriteTrinketSlot(true, false, false)) { why = "pusty slot: wolno przywrócić runę"; return false; }
        if (!MayWriteTrinketSlot(false, true, false)) { why = "slot z runą: wolno zostawić/przywrócić runę"; return false; }
        if (MayWriteTrinketSlot(false, false, true)) { why = "slot z ozdobą Valheim: nie wolno wpisać runy"; return false; }
        if (MayWriteTrinketSlot(false, true, true)) { why = "wanilia w slocie wygrywa nawet przy fladze runy"; return false; }
        if (!ShouldUnequipRuneJewelry(true) || ShouldUnequipRuneJewelry(false)) { why = "przy wanilii zdejmij runę, inaczej nie"; return false; }
        why = "runa nie wypiera ozdoby Valheim";
        return true;
    }
}
