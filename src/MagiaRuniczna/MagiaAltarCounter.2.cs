/*
 * Decides each frame whether to show a flight-altar readout for the local player's ship, and draws
 * it as a HUD status line. Want runs first: it clears the flag, checks the player, open panels and
 * ship, then refreshes the cached text at most every half second or at once when the ship changes.
 * OnGUI draws only during Repaint, and only while Want set the flag in this frame or the previous
 * one and left text. Note logs only when the state changes. The MonoBehaviour hands both methods
 * to MagiaGuiGate in Awake.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Licznik ołtarza na statku. Widoczny, kiedy gracz nie ma otwartego ołtarza, a statek,
    /// na którym stoi lub którym steruje, ma Ołtarz lotu.
    ///
    /// Wartość: ilość, do ilości, jednostka przepływu, bez procentu.</summary>
    internal static class MagiaAltarCounter
    {
        /// <summary>
        /// Holds the `name` id from TryShipId, compared with each new read to spot a ship change.
        /// </summary>
        private static long s_ship;
        private static string s_text;
        private static bool s_want = false;
        internal static int Shown { get; private set; }
        /// <summary>
        /// Allows a one-frame lag, so a Repaint in the frame after Want still draws. A null s_text
        /// hides the line.
        /// </summary>
        internal static bool Showing => s_want && s_frame >= Time.frameCount - 1 && s_text != null;
        /// <summary>
        /// Starts far in the past, so the first Want always reads the altar.
        /// </summary>
        private static float s_at = -10f;
        private static int s_frame = -1;
        /// <summary>
        /// Uses 0 for no ship, 1 for a ship without an altar and 2 for visible. Starting at -1
        /// makes the first non-zero state log.
        /// </summary>
        private static int s_state = -1;

        private static Ship ShipOf(Player p)
        {
            Ship sh = null;
            try
            {
                // A steered ship wins over the one the player stands on.
                sh = p.GetControlledShip();
                if (sh == null) sh = p.GetStandingOnShip();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAltarCounter.ShipOf", ex); }
            return sh;
        }

        internal static bool Want()
        {
            // Stamped before any early return, so Showing sees the fresh false flag.
            s_frame = Time.frameCount;
            s_want = false;
            try
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || lp.IsDead() || !MagiaHudGate.InGame || MagiaHudGate.Loading) return false;
                if (Hud.instance != null && Hud.IsUserHidden()) return false;
                if (MagiaAltarPanel.IsOpen || GrimuarUI.IsOpen || MagiaPillarPanel.IsOpen
                    || MagiaRuneStationPanel.IsOpen) return false;
                if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                    || Console.IsVisible() || TextInput.IsVisible()) return false;
                // Gracz celuje w ołtarz – licznik się nie pokazuje.
                if (MagiaAltarPiece.Aimed(lp) != null) { s_text = null; return false; }
                Ship ship = ShipOf(lp);
                if (ship == null || !MagiaPillarShip.TryShipId(ship, out long uid, out long name))
                {
                    s_text = null; Note(0, lp); return false;
                }
                // Odczyt odświeżany co pół sekundy albo od razu po zmianie statku.
                float ct = Time.unscaledTime;
                // With the last read at 3.0 s on the same ship, a check at 3.2 s keeps the cached
                // text and one at 3.5 s reads again.
                if (ct - s_at >= 0.5f || s_ship != name)
                {
                    s_at = ct;
                    s_ship = name;
                    MagiaAltarPiece piece = MagiaShipFlightPillar.PickAltar(uid, name);
                    s_text = piece != null
                        ? MagiaAltarRules.CounterValue(MagiaAltarPiece.FlowUnit,
                            MagiaAltarRules.PoolReadout(piece.Pool, MagiaAltar.Cap))
                        : null;
                }
                // A ship with no picked altar gets null text, state 1 and no counter.
                s_want = s_text != null;
                Note(s_want ? 2 : 1, lp);
                return s_want;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaAltarCounter.Want", ex);
                return false;
            }
        }

        private static void Note(int st, Player p)
        {
            // Repeated states are dropped, so the log gets one line per change.
            if (st == s_state) return;
            s_state = st;
            // State 0 is recorded but not logged. Leaving the ship and boarding again still logs.
            if (st == 0) return;
            bool oarsman = false;
            try { oarsman = p.GetControlledShip() != null; }
            catch (Exception ex) { MagiaLog.Site("MagiaAltarCounter.Note", ex); }
            MagiaRunicznaPlugin.Log?.LogInfo("Licznik ołtarza: " + (st == 2
                ? "widoczny – Ołtarz lotu · " + s_text
                : "statek bez Ołtarza lotu – brak licznika") + " (ster " + oarsman.ToString() + ", Księga w ręce " + MagiaBookAccess.IsBookEquipped(p).ToString() + ")");
        }

        internal static void OnGUI()
        {
            try
            {
                // Only Repaint counts, so the line is set and Shown is counted once per drawn
                // frame, not per GUI event.
                if (Event.current == null || Event.current.type != EventType.Repaint || !Showing) return;
                MagiaHudStatusLines.Set("oltarz.licznik",
                    AltarHudRules.CounterLine("Ołtarz lotu", s_text), 0);
                Shown++;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaAltarCounter.OnGUI", ex); }
        }
    }

    public class MagiaAltarCounterGui : MonoBehaviour
    {
        void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "LicznikOltarza", MagiaAltarCounter.Want, MagiaAltarCounter.OnGUI);
        }
    }
}
