namespace MagiaRuniczna
{
    // Jeden stan Alt na klatke dla odczytow klawisza (statek runiczny, oltarz lotu).
    // Maszyna pilnuje trzech rzeczy: bez postaci albo bez fokusu okna Alt sie nie
    // liczy, przejscie miedzy postaciami nie dziedziczy wiszacego Alt, a utrata fokusu
    // okna nie zostawia Alt zalapanego po jego powrocie.
    internal sealed class MagiaAltArm
    {
        /// <summary>
        /// int.MinValue marks "no owner yet", so the first Step always counts as an owner change
        /// and starts disarmed.
        /// </summary>
        private int    _owner = int.MinValue; // postac, do ktorej nalezy stan
        private int    _frame = int.MinValue; // ostatnia klatka z odczytem
        private bool   _armed;                // najpierw Alt puszczony
        private bool   _last;

        // Bez fokusu okna albo bez postaci odczytu nie ma. W nowej postaci najpierw
        // Alt ma byc puszczony, a dopiero potem zlapany. Przerwa w odczytach (klatka
        // nie nastepuje bezposrednio po poprzedniej) tez wymaga ponownego puszczenia.
        internal bool Step(bool raw, bool focused, int owner, int frame)
        {
            // Drugi odczyt tej samej klatki zwraca ten sam wynik.
            if (frame == _frame) return _last;

            // A gap means at least one frame was skipped since the last read, e.g. last read at
            // frame 10 and now 12; the very first read is never a gap.
            bool resumed = _frame != int.MinValue && frame != _frame + 1;
            _frame = frame;
            // Zmiana postaci albo przerwa w odczytach kasuje uzbrojenie.
            if (owner != _owner || resumed)
            {
                _owner = owner;
                _armed = false;
            }
            // This check runs after the owner update, so leaving a character for owner 0 still
            // records the change and needs a release before Alt counts again.
            if (!focused || owner == 0)
            {
                _armed = false;
                _last = false;
                return false;
            }
            // Only a read with Alt up arms the latch; a held Alt without an earlier release keeps
            // returning false however long it stays down.
            if (!raw) { _armed = true; _last = false; return false; }
            // While armed, every held frame returns true; dropping focus, changing owner or a gap
            // in reads disarms it until the next release.
            _last = _armed;
            return _last;
        }

        /// <summary>
        /// Exposes whether a release has been seen since the last reset, without taking a read.
        /// </summary>
        internal bool Armed => _armed;

        // Test samo-liczacy. Alt wcisniety od wejscia do swiata nie moze otworzyc
        // rysowania bez puszczenia.
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            var arm = new MagiaAltArm();
            int frame = 1;
            // Three hundred frames of Alt held from the first read must never count, because no
            // release has been seen yet.
            for (int i = 0; i < 300; i++)
                if (arm.Step(true, true, 7, frame++)) { detail = "Alt wciśnięty od wejścia do świata otworzył rysowanie"; return false; }
            if (arm.Step(false, true, 7, frame++)) { detail = "puszczenie"; return false; }
            if (!arm.Step(true, true, 7, frame++)) { detail = "świeże wciśnięcie po puszczeniu nie działa"; return false; }

            // Normalna praca: puszczenie, potem przytrzymanie jak u gracza.
            var normal = new MagiaAltArm();
            frame = 1;
            for (int i = 0; i < 10; i++) normal.Step(false, true, 9, frame++);
            for (int i = 0; i < 120; i++)
                if (!normal.Step(true, true, 9, frame++)) { detail = "normalne przytrzymanie Alt przerwane w klatce " + i; return false; }
            if (normal.Step(false, true, 9, frame++)) { detail = "puszczenie w normalnej grze"; return false; }

            // Utrata fokusu okna przerywa dzialanie; po powrocie fokusu wiszacy Alt
            // nie moze otworzyc rysowania.
            var focus = new MagiaAltArm();
            frame = 1;
            focus.Step(false, true, 3, frame++);
            if (!focus.Step(true, true, 3, frame++)) { detail = "fokus: przed"; return false; }
            // With focus lost the read is false and the latch is disarmed, so the still-held Alt
            // in the next frames must not count.
            if (focus.Step(true, false, 3, frame++)) { detail = "Alt bez fokusu okna liczy się"; return false; }
            for (int i = 0; i < 50; i++)
                if (focus.Step(true, true, 3, frame++)) { detail = "po powrocie fokusu „wiszący” Alt otworzył rysowanie"; return false; }
            focus.Step(false, true, 3, frame++);
            if (!focus.Step(true, true, 3, frame++)) { detail = "fokus: po puszczeniu"; return false; }

            // Nowa postac: Alt jeszcze „wisi” z poprzedniej.
            if (focus.Step(true, true, 4, frame++)) { detail = "nowa postać z wiszącym Altem"; return false; }

            // Przerwa w odczytach: nawet z ta sama postacia wiszacy Alt sie nie liczy.
            var gap = new MagiaAltArm();
            frame = 1;
            gap.Step(false, true, 5, frame++);
            gap.Step(true, true, 5, frame++);
            frame += 500;
            // Skipping five hundred frames counts as a gap, so the Alt held before it no longer
            // counts.
            if (gap.Step(true, true, 5, frame++)) { detail = "po przerwie w odczytach wiszący Alt"; return false; }

            // Bez postaci: nic sie nie liczy.
            var menu = new MagiaAltArm();
            // Owner 0 means no character, so neither a release nor a press arms or counts.
            if (menu.Step(false, true, 0, 1) || menu.Step(true, true, 0, 2))
            { detail = "bez postaci"; return false; }

            // Odczyty z jednej klatki daja jeden wynik.
            var same = new MagiaAltArm();
            same.Step(false, true, 2, 1);
            bool a = same.Step(true, true, 2, 2);
            // Frame 2 is read a second time, so the release is ignored and the cached true comes
            // back.
            bool b = same.Step(false, true, 2, 2);
            if (!a || !b) { detail = "odczyty w jednej klatce różne"; return false; }
            return true;
        }
    }
}
