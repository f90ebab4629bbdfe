/*
 * Works out how much of a Give taken from storage reached the player, counting any remainder
 * dropped at the player's feet as delivered, and picks the tooltip text for a blank rune; SelfTest
 * checks both against fixed cases.
 */
using System;

namespace MagiaRuniczna
{
    // #809 gebo-67 — UI Give overflow: remainder dropped at the player's feet counts as delivered.
    // + blank rune tooltip PL/EN (nie tylko "?").
    internal static class MagiaGiveOverflowRules809
    {
        internal static int AccountDelivered_OLD(int takenFromStore, int addedToInv)
        {
            return addedToInv;
        }

        /// <summary>
        /// Adds inventory and feet, each floored at 0, and caps the total at takenFromStore: (5, 2,
        /// 3) gives 5 and (5, 0, 5) gives 5, while AccountDelivered_OLD(5, 0) gives 0.
        /// </summary>
        internal static int AccountDelivered_NEW(int takenFromStore, int addedToInv, int droppedAtFeet)
        {
            int room = Math.Max(0, addedToInv);
            int spare = Math.Max(0, droppedAtFeet);
            return Math.Min(takenFromStore, room + spare);
        }

        internal static bool ShouldDropRemainder_OLD(int want, int added)
        {
            return false;
        }

        internal static bool ShouldDropRemainder_NEW(int want, int added)
        {
            // A remainder exists whenever fewer were added than wanted: want 3 with 1 added gives
            // true.
            return want > added;
        }

        internal static string BlankRuneTooltip_OLD { get { return "?"; } }

        internal static string BlankRuneTooltip_NEW_PL { get { return "brak – wyryj w Zaklinaniu"; } }

        internal static string BlankRuneTooltip_NEW_EN { get { return "none – engrave in Zaklinanie"; } }

        internal static string BlankRuneTooltip_NEW(bool en)
        {
            // true selects the English text and false the Polish one.
            return en ? BlankRuneTooltip_NEW_EN : BlankRuneTooltip_NEW_PL;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (AccountDelivered_OLD(5, 0) != 0) { detail = "FAIL-old expect account 0 got " + AccountDelivered_OLD(5, 0); return false; }
            int pass = AccountDelivered_NEW(5, 0, 5);
            if (pass != 5) { detail = "PASS-new expect account 5 got " + pass; return false; }
            if (ShouldDropRemainder_OLD(3, 1) || !ShouldDropRemainder_NEW(3, 1)) { detail = "drop flags"; return false; }
            if (BlankRuneTooltip_OLD != "?") { detail = "old tip"; return false; }
            // Only substrings are checked, so either text can change as long as these words
            // remain.
            if (BlankRuneTooltip_NEW(false).IndexOf("brak", StringComparison.Ordinal) < 0) { detail = "pl tip"; return false; }
            if (BlankRuneTooltip_NEW(true).IndexOf("engrave", StringComparison.OrdinalIgnoreCase) < 0) { detail = "en tip"; return false; }
            if (AccountDelivered_NEW(5, 2, 3) != 5) { detail = "partial"; return false; }
            detail = "ok809 overflow-drop FAIL-old lost PASS-new feet + blank-rune tip";
            return true;
        }
    }
}
