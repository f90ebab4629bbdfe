using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Alt trzymany już przy wejściu do świata albo przy powrocie fokusu okna (Alt+Tab)
    /// nie liczy się jako wciśnięty – dopiero po puszczeniu i ponownym wciśnięciu.
    /// </summary>
    internal sealed class MagiaAltArm
    {
        bool _armed;
        bool _last;
        int _owner = int.MinValue;
        int _frame = int.MinValue;

        /// <param name="raw">Odczyt klawisza w tej klatce</param>
        /// <param name="focused">Czy okno ma fokus</param>
        /// <param name="owner">GetInstanceID lokalnej postaci, 0 gdy jej nie ma</param>
        /// <param name="frame">Numer bieżącej klatki (Time.frameCount)</param>
        internal bool Step(bool raw, bool focused, int owner, int frame)
        {
            // Kilka odczytów w jednej klatce – wynik ten sam co pierwszy.
            if (frame == _frame) return _last;

            // Any skipped frame counts as a gap in reads and disarms the key, so a key still held
            // after a pause must be released first.
            bool gap = _frame != int.MinValue && frame != _frame + 1;
            _frame = frame;
            // A new character also disarms, so a key held through a respawn or world load is not
            // counted.
            if (owner != _owner || gap)
            {
                _owner = owner;
                _armed = false;
            }

            // Without focus or a character the key disarms, so a press must come after focus
            // returns.
            if (!focused || owner == 0)
            {
                _armed = false;
                _last = false;
                return false;
            }
            if (!raw)
            {
                // Puszczony klawisz uzbraja następne wciśnięcie.
                _armed = true;
                _last = false;
                return false;
            }
            // A held key counts only if it was released earlier in an unbroken run of frames.
            _last = _armed;
            return _last;
        }

        /// <summary>
        /// Czy następne wciśnięcie zostanie uznane.
        /// </summary>
        internal bool Armed { get { return _armed; } }

        /// <summary>
        /// Samosprawdzenie zachowania Step.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            MagiaAltArm entry = new MagiaAltArm();
            int frame = 1;
            // 300 frames held from the first read must never count.
            for (int i = 0; i < 300; i++)
                if (entry.Step(true, true, 7, frame++))
                { detail = "Alt wciśnięty od wejścia do świata otworzył rysowanie"; return false; }
            if (entry.Step(false, true, 7, frame++))
            { detail = "puszczenie"; return false; }
            if (!entry.Step(true, true, 7, frame++))
            { detail = "świeże wciśnięcie po puszczeniu nie działa"; return false; }

            MagiaAltArm normal = new MagiaAltArm();
            frame = 1;
            for (int i = 0; i < 10; i++) normal.Step(false, true, 9, frame++);
            for (int i = 0; i < 120; i++)
                if (!normal.Step(true, true, 9, frame++))
                { detail = "normalne przytrzymanie Alt przerwane w klatce " + i; return false; }
            if (normal.Step(false, true, 9, frame++))
            { detail = "puszczenie w normalnej grze"; return false; }

            MagiaAltArm focus = new MagiaAltArm();
            frame = 1;
            focus.Step(false, true, 3, frame++); if (!focus.Step(true, true, 3, frame++))
            { detail = "fokus: przed"; return false; }
            if (focus.Step(true, false, 3, frame++))
            { detail = "Alt bez fokusu okna liczy się"; return false; }
            for (int i = 0; i < 50; i++)
                if (focus.Step(true, true, 3, frame++))
                { detail = "po powrocie fokusu „wiszący” Alt otworzył rysowanie"; return false; }
            focus.Step(false, true, 3, frame++);
            if (!focus.Step(true, true, 3, frame++))
            { detail = "fokus: po puszczeniu"; return false; }
            if (focus.Step(true, true, 4, frame++))
            { detail = "nowa postać z wiszącym Altem"; return false; }

            MagiaAltArm gap = new MagiaAltArm();
            frame = 1;
            gap.Step(false, true, 5, frame++); gap.Step(true, true, 5, frame++);
            // Skipping frames simulates a pause in reads.
            frame += 500;
            // Przerwa w odczytach rozbraja.
            if (gap.Step(true, true, 5, frame++))
            { detail = "po przerwie w odczytach wiszący Alt"; return false; }

            MagiaAltArm empty = new MagiaAltArm();
            if (empty.Step(false, true, 0, 1) || empty.Step(true, true, 0, 2))
            { detail = "bez postaci"; return false; }

            // Dwa odczyty w tej samej klatce.
            MagiaAltArm twice = new MagiaAltArm();
            twice.Step(false, true, 2, 1);
            bool first = twice.Step(true, true, 2, 2);
            // The second read in the same frame returns the cached result, whatever the raw value.
            bool second = twice.Step(false, true, 2, 2);
            if (!first || !second) { detail = "odczyty w jednej klatce różne"; return false; }

            return true;
        }
    }
    /// <summary>
    /// Each caller keeps its own MagiaAltArm, because reads from two callers in one frame would
    /// otherwise share one state.
    /// </summary>
    internal static class MagiaAltGate
    {
        /// <summary>
        /// Stan odczytów dla Held.
        /// </summary>
        static readonly MagiaAltArm s_arm = new MagiaAltArm();

        /// <summary>
        /// Osobny stan odczytów dla WearAltHeld.
        /// </summary>
        static readonly MagiaAltArm s_wear = new MagiaAltArm();

        static bool s_logged;

        /// <summary>
        /// Lewy Alt z tą samą regułą uzbrojenia, na osobnym stanie.
        /// </summary>
        internal static bool WearAltHeld()
        {
            // Always the left Alt, whatever key Held is asked about.
            bool raw = Input.GetKey(KeyCode.LeftAlt);
            bool focused = true;
            try { focused = Application.isFocused; } catch (System.Exception e) { MagiaLog.Site("MagiaAltGate.WearFocus", e); }
            Player p = Player.m_localPlayer;
            return s_wear.Step(raw, focused, p != null ? p.GetInstanceID() : 0, Time.frameCount);
        }

        internal static bool Held(KeyCode key)
        {
            bool raw = Input.GetKey(key);
            bool focused = true;
            try { focused = Application.isFocused; } catch (System.Exception e) { MagiaLog.Site("MagiaAltGate.Focus", e); }

            Player p = Player.m_localPlayer;
            int owner = p != null ? p.GetInstanceID() : 0;
            bool held = s_arm.Step(raw, focused, owner, Time.frameCount);

            // Diagnostyka: raz na każde przytrzymanie, które nie zostało uznane.
            if (raw && !held && focused && owner != 0 && !s_logged)
            {
                s_logged = true;
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.509: lewy Alt zgłaszany jako wciśnięty od wejścia do świata / powrotu do" +
                    " okna – rysowanie run czeka na puszczenie Alta (Alt+Tab).");
            }
            // Release re-enables the one-time log for the next unrecognised hold.
            if (!raw) s_logged = false;

            return held;
        }
    }
}
