using System;
namespace MagiaRuniczna
{
    /// <summary>Czysta reguła liczby widocznej w Hammerze i HUD-zbroika przy mutacji sond.</summary>
    internal static class MagiaHammerReqUiRules807
    {
        /// <summary>Wcześniejszy stan: zapytanie obejmowało wyłącznie nieużyte sondy w ekwipunku.</summary>
        internal static int DisplayHave_OLD(int invOnly) { return invOnly; }
        /// <summary>Łączna liczba widoczna w tym samym oknie co realna mutacja.</summary>
        internal static int DisplayHave_NEW(int inv, int ownedSzafa, int chests)
        {
            // Negative counts are treated as 0 so one bad source cannot reduce the total.
            return Math.Max(0, inv) + Math.Max(0, ownedSzafa) + Math.Max(0, chests);
        }
        /// <summary>Wspólny format licznika Hammera i kapsuły zbroika.</summary>
        internal static string FormatAmount(int have, int need) { return have + "/" + need; }
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            int inv = 0;       // brak nieużytej sondy w ekwipunku.
            int szafa = 2;     // nieużyty zapas serca/sondy pozostaje własnością gracza.
            int want = 2;
            string oldText = FormatAmount(DisplayHave_OLD(inv), want);
            string newText = FormatAmount(DisplayHave_NEW(inv, szafa, 0), want);
            // Fails if the inventory-only count stops showing 0/2 when all stock sits outside the
            // inventory.
            if (oldText != "0/2") { detail = "FAIL-old expect 0/2 got " + oldText; return false; }
            if (newText != "2/2") { detail = "PASS-new expect 2/2 got " + newText; return false; }
            if (DisplayHave_NEW(1, 1, 1) != 3) { detail = "sum"; return false; }
            detail = "ok807 hammer-ui FAIL-old 0/2 PASS-new 2/2";
            return true;
        }
    }
}
