namespace MagiaRuniczna;

// Czysty kontrakt okien i lotu Raidho (bez Unity): utrata wejścia (mapa, okna)
// nie anuluje lotu; lot kończą tylko czas, śmierć, brak startu, zdjęcie runy
// albo brak Księgi w dłoni.
internal static class RaidhoUiFlightRules
{
    // Utrata wejścia (otwarta mapa lub okno) anuluje tylko to, co nie jest lotem.
    internal static bool CancelOnLostInput(bool inFlight)
    {
        // This is only an input rule; flight validity below ignores takesInput.
        return !inFlight;
    }

    // Ważność lotu; to, czy gra przyjmuje wejście, nie ma na nią wpływu.
    internal static bool FlightValid(bool started, bool inTime, bool alive,
        bool runeEquipped, bool bookInHand, bool takesInput)
    {
        // takesInput is deliberately left out of the check, so an open map or window never ends a
        // flight.
        return started && inTime && alive && runeEquipped && bookInHand;
    }

    // Klawisze wysyłają komendy chmury tylko, gdy gra przyjmuje wejście.
    internal static bool CloudReadsKeys(bool takesInput)
    {
        return takesInput;
    }

    internal static bool SelfTest(out string why)
    {
        // Each check fails with a reason that describes the broken rule.
        if (CancelOnLostInput(true))
        { why = "mapa w locie anuluje lot"; return false; }
        if (!CancelOnLostInput(false))
        { why = "okno nie przerywa ładowania mignięcia bez lotu"; return false; }

        if (!FlightValid(true, true, true, true, true, false)) { why = "przelot kończy się przy otwartej mapie"; return false; }
        if (FlightValid(true, true, true, false, true, true)) { why = "przelot trwa po zdjęciu runy"; return false; }
        if (FlightValid(true, true, true, true, false, true)) { why = "przelot trwa bez Księgi w dłoni"; return false; }
        if (FlightValid(true, false, true, true, true, true)
            || FlightValid(true, true, false, true, true, true)
            || FlightValid(false, true, true, true, true, true)) { why = "przelot trwa po czasie / po śmierci / bez startu"; return false; }

        if (CloudReadsKeys(false) || !CloudReadsKeys(true)) { why = "chmura czyta klawisze przy otwartej mapie"; return false; }
        why = "mapa i okna nie anulują lotu Raidho; anulowanie tylko jawne";
        return true;
    }
}
