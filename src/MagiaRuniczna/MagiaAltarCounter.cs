/*
 * Decides each frame whether to show an altar pool bar and draws it. Want runs as the gate
 * predicate: it checks the player and the open UI, chooses a source altar (the one being aimed at,
 * or else one picked for the player's ship while it flies), and caches pool, cap, flight and shift
 * flags in static fields. OnGUI reads only those cached fields during Repaint, so the bar always
 * shows what the last Want call stored. Note logs each change between the hidden, no-altar and bar
 * states once.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Pasek Lot Statku.</summary>
    internal static class MagiaAltarCounter
    {
        /// <summary>
        /// Starts at -10 so the first 0.5 s throttle check in Want always passes.
        /// </summary>
        private static float s_at = -10f;
        private static long s_ship;
        private static float s_cap = 1f, s_pool;
        private static bool s_flying, s_shift;
        private static bool s_have, s_want;
        /// <summary>
        /// Starting at -1 keeps Showing false until Want has run.
        /// </summary>
        private static int s_frame = -1;
        /// <summary>
        /// Starting at -1 means the first Note call always counts as a change, because -1 is not
        /// one of the states 0, 1 or 2.
        /// </summary>
        private static int s_state = -1;
        internal static int Shown { get; private set; }
        private static GUIStyle s_num;
        /// <summary>
        /// Showing is true only if Want succeeded in this frame or the one before. For example,
        /// Want at frame 100 still shows at frame 101 but not at 102.
        /// </summary>
        internal static bool Showing => s_want && s_frame >= Time.frameCount - 1 && s_have;

        /// <summary>
        /// Returns the ship the player steers, or else the one they stand on. Any exception is
        /// logged and gives null.
        /// </summary>
        private static Ship ShipOf(Player p)
        {
            Ship sh = null;
            try
            {
                sh = p.GetControlledShip();
                if (sh == null)
                {
                    sh = p.GetStandingOnShip();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarCounter.ShipOf", e);
            }

            return sh;
        }

        internal static bool Want()
        {
            // The frame is stamped before any early return, so the hidden cases depend on s_want
            // being false.
            s_frame = Time.frameCount;
            s_want = false;

            try
            {
                Player p = Player.m_localPlayer;

                if (p == null || p.IsDead() || !MagiaHudGate.InGame || MagiaHudGate.Loading)
                {
                    return false;
                }

                if (Hud.instance != null && Hud.IsUserHidden())
                {
                    return false;
                }

                if (MagiaAltarPanel.IsOpen || GrimuarUI.IsOpen || MagiaPillarPanel.IsOpen
                 || MagiaRuneStationPanel.IsOpen)
                {
                    return false;
                }

                if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                 || Console.IsVisible() || TextInput.IsVisible())
                {
                    return false;
                }

                MagiaAltarPiece aim = MagiaAltarPiece.Aimed(p);
                Ship routeShip = ShipOf(p);
                long rSid = 0L;
                long rKey = 0L;
                // rSid and rKey stay 0 when there is no ship or TryShipId fails.
                bool haveRoute = routeShip != null
                    && MagiaPillarShip.TryShipId(routeShip, out rSid, out rKey);
                bool inFlight = false;

                if (haveRoute)
                {
                    try
                    {
                        // The ship counts as in flight if IsFlying says so or if its
                        // MagiaShipFlight component reports ZdoActive.
                        if (MagiaShipFlight.IsFlying(routeShip))
                        {
                            inFlight = true;
                        }
                        else
                        {
                            MagiaShipFlight sf = routeShip.GetComponent<MagiaShipFlight>();

                            if (sf != null)
                            {
                                inFlight = sf.ZdoActive;
                            }
                        }
                    }
                    catch (Exception flyE)
                    {
                        MagiaLog.Site("MagiaAltarCounter.Want#fly", flyE);
                    }
                }

                // If the player aims at no altar and no ship is flying, the cache is dropped and
                // state 0 is noted, which is never logged.
                if (aim == null && !inFlight)
                {
                    s_have = false;
                    Note(0, p);
                    return false;
                }

                MagiaAltarPiece src = aim;

                if (src == null && haveRoute)
                {
                    float now = Time.unscaledTime;

                    // The altar is picked again only after 0.5 s, on a ship key change, or when
                    // nothing is cached. For example, s_at 3.2 and now 3.5 on the same ship skips
                    // the pick, so src stays null and the old pool and cap are reused.
                    if (now - s_at >= 0.5f || s_ship != rKey || !s_have)
                    {
                        s_at = now;
                        s_ship = rKey;
                        src = MagiaShipFlightPillar.PickAltar(rSid, rKey);

                        if (src == null)
                        {
                            s_have = false;
                            Note(1, p);
                            return false;
                        }

                        s_have = true;
                        s_pool = src.Pool;
                        s_cap = MagiaAltar.Cap;
                    }
                }
                else if (aim != null)
                {
                    s_have = true;
                    s_pool = aim.Pool;
                    s_cap = MagiaAltar.Cap;
                    src = aim;
                }

                if (!s_have)
                {
                    Note(1, p);
                    return false;
                }

                s_flying = inFlight;

                // When the pick is throttled, src is null and the flight flag comes only from
                // inFlight.
                if (src != null && src.Flying)
                {
                    s_flying = true;
                }

                s_shift = false;

                try
                {
                    long sid = rSid;
                    long key = rKey;

                    // A known altar supplies its own ship ids, which replace the route ship's ids.
                    if (src != null)
                    {
                        src.ShipKey(out sid, out key);
                    }

                    ZDO z = MagiaShipAnchor.ShipZdo(sid, key);

                    if (z != null)
                    {
                        // The shift flag is set only when the ship ZDO stores mr_lot_s as 1.
                        s_shift = z.GetInt("mr_lot_s", 0) == 1;
                    }
                }
                catch (Exception shE)
                {
                    MagiaLog.Site("MagiaAltarCounter.Want#shift", shE);
                }

                s_want = true;
                MagiaHudStatusLines.Clear("oltarz.licznik");
                Note(2, p);
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarCounter.Want", e);
                return false;
            }
        }

        /// <summary>
        /// Logs only when the state changes. State 0 is recorded but stays silent, 1 logs that the
        /// ship has no flight altar, and 2 logs the bar state and fill.
        /// </summary>
        private static void Note(int st, Player p)
        {
            if (st == s_state)
            {
                return;
            }

            s_state = st;

            if (st == 0)
            {
                return;
            }

            bool steer = false;
            MagiaAltarLotBarRules.State ls;

            try
            {
                steer = p.GetControlledShip() != null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarCounter.Note", e);
            }

            // Built from the cached fields, so for state 2 it reflects the flags Want set just
            // before this call.
            ls = MagiaAltarLotBarRules.Of(s_flying, s_shift, s_pool, s_cap);

            MagiaRunicznaPlugin.Log?.LogInfo("Licznik ołtarza: "
                + (st == 2
                    ? ("pasek – " + ls + " fill "
                       + MagiaAltarLotBarRules.Fill(s_pool, s_cap).ToString("0%")
                       + " (" + s_pool.ToString("0") + "/" + s_cap.ToString("0") + ")")
                    : "statek bez Ołtarza lotu – brak paska")
                + " (ster " + steer + ", Księga w ręce "
                + MagiaBookAccess.IsBookEquipped(p) + ")");
        }

        internal static void OnGUI()
        {
            try
            {
                // Runs only on Repaint, so Shown counts drawn frames and not input events.
                if (Event.current == null || Event.current.type != EventType.Repaint || !Showing)
                {
                    return;
                }

                // Falls back to 0.61 when the orb size config is missing.
                float openCfg = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
                MagiaHudLayoutRules.Layout lay = MagiaHudLayoutRules.Compute(
                    Screen.width,
                    Screen.height,
                    openCfg,
                    70f);
                Rect barR = new Rect(lay.AltarBar.X, lay.AltarBar.Y, lay.AltarBar.W, lay.AltarBar.H);

                MagiaAltarLotBar.Draw(barR, s_flying, s_shift, s_pool, s_cap);

                // The style is built lazily because GUI.skin is only usable inside OnGUI; it is
                // made once and then reused.
                if (s_num == null && GUI.skin != null && GUI.skin.label != null)
                {
                    s_num = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold,
                        normal = { textColor = new Color(0.97f, 0.86f, 0.55f) }
                    };
                }

                if (s_num != null)
                {
                    // The font scales with the layout, with a floor of 10. For example, Sc 2 gives
                    // 26, and Sc 0.5 gives 6, which is raised to 10.
                    s_num.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * lay.Sc));
                    MagiaAltarLotBar.DrawNumber(barR, s_pool, s_cap, s_num);
                }

                Shown++;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarCounter.OnGUI", e);
            }
        }
    }

    /// <summary>
    /// Registers with MagiaGuiGate on Awake, passing Want as the predicate and OnGUI as the drawer.
    /// </summary>
    public class MagiaAltarCounterGui : MonoBehaviour
    {
        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "LicznikOltarza",
                () => MagiaAltarCounter.Want(), MagiaAltarCounter.OnGUI);
        }
    }
}
