namespace MagiaRuniczna
{
    // 812: zajete gniazdo nie blokuje juz zlecenia; o pracy decyduja tylko runa i rodzaj.
    internal static class MagiaStationCraftGateRules812
    {
        // === PRZED: zajete gniazdo plombuje zlecenie i oddaje koszt
        internal static bool MayCraft_OLD(bool socketOccupied, bool runeOk, bool kindOk)
        {
            // Occupied socket blocked the craft.
            return !socketOccupied && runeOk && kindOk;
        }

        // === PO: praca nie odpada od drugiego przedmiotu w gniezdzie
        internal static bool MayCraft_NEW(bool socketOccupied, bool runeOk, bool kindOk)
        {
            // Socket occupancy is ignored; only rune and kind gate.
            return runeOk && kindOk;
        }

        // === Aktywny helper
        internal static bool MayCraft(bool socketOccupied, bool runeOk, bool kindOk)
        {
            // Callers use this; switching which variant it calls changes behaviour everywhere.
            return MayCraft_NEW(socketOccupied, runeOk, kindOk);
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // zajete gniazdo nie plombuje; runa i rodzaj bez zmian
            if (MayCraft_OLD(true, true, true)) { detail = "FAIL-old harness: occupied blocked craft"; return false; }
            if (!MayCraft_NEW(true, true, true)) { detail = "PASS-new: occupied socket must not block craft"; return false; }
            if (MayCraft_NEW(false, false, true) || MayCraft_NEW(false, true, false))
            { detail = "rune/kind still gate"; return false; }
            detail = "ok812 craft gate FAIL-old occupied→refund PASS-new occupied→craft";
            return true;
        }
    }
}
