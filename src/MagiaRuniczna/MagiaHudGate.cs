/*
 * Decides when the mod's HUD layers may show, and hides them otherwise. Loading and ConsoleOpen
 * read game state at most once per rendered frame and cache the answer. Tick uses these cached
 * answers to enable or disable two lists of registered Canvas overlays, writing them only when the
 * wanted state differs from the last one applied. HudPlayable and PanelBlocksHud are read-only
 * checks for other HUD code. Tick also watches InGame, and on its first call after the player
 * leaves the world it runs HideAll, which clears every HUD layer and resets session state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    internal static class MagiaHudGate
    {
        /// <summary>
        /// True while the last Tick saw the player in the world, so Tick runs HideAll once on the
        /// in-to-out transition rather than on every frame.
        /// </summary>
        private static bool s_wasIn = false;
        /// <summary>
        /// Frame stamp and cached result for Loading. The value -1 never equals Time.frameCount, so
        /// the first read always computes.
        /// </summary>
        private static int  s_loadFrame = -1;  private static bool s_loading = false;
        /// <summary>
        /// All three must hold: a loading screen exists, its GameObject is active, and its alpha is
        /// above zero. A screen faded to an alpha of 0 therefore counts as not loading.
        /// </summary>
        internal static bool LoadingRule(bool haveScreen, bool active, float alpha)
        {
            return haveScreen && active && alpha > 0f;
        }
        internal static bool Loading
        {
            get
            {
                // Repeated reads in the same frame return the cached value without touching Hud or
                // Player again.
                int f = Time.frameCount;
                if (s_loadFrame == f) return s_loading;
                s_loadFrame = f;
                // Reset before the try, so an exception leaves Loading false for this frame, apart
                // from the sleep check below.
                s_loading = false;
                try
                {
                    Hud hud = Hud.instance;
                    CanvasGroup g = hud != null ? hud.m_loadingScreen : null;
                    // The arguments are null-guarded: with no Hud or no loading screen, g is null
                    // and the rule receives false, false and 0, which yields false.
                    s_loading = LoadingRule(g != null, g != null && g.gameObject.activeSelf, g != null ? g.alpha : 0f);
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Loading", ex); }
                // Sen liczy się jak wczytywanie.
                try
                {
                    Player p = Player.m_localPlayer;
                    if (!s_loading && p != null && p.IsSleeping()) s_loading = true;
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Sleep", ex); }
                return s_loading;
            }
        }

                // --- nasze Canvasy-nakładki ----------------------------------------------
        // Tick wyłącza ich `enabled` podczas wczytania i z otwartą konsolą.
        private static readonly System.Collections.Generic.List<Canvas> s_overlays
            = new System.Collections.Generic.List<Canvas>();

        /// <summary>Zgłasza swój Canvas do ukrywania.</summary>
        internal static void RegisterOverlay(Canvas c)
        {
            if (c == null) return;
            // Destroyed Canvases compare equal to null in Unity, so they are pruned here. The loop
            // runs backward so that RemoveAt does not skip entries. No duplicate check is made, so
            // the same Canvas can be listed twice.
            for (int i = s_overlays.Count - 1; i >= 0; i--)
                if (s_overlays[i] == null) s_overlays.RemoveAt(i);
            s_overlays.Add(c);
            if (s_overHidden) c.enabled = false;   // dołącza w trakcie okna
        }
        internal static int OverlayCount { get { return s_overlays.Count; } }

        // --- konsola ----------------------------------------------------------------
        private static int s_conFrame = -1; private static bool s_console = false;
        internal static bool ConsoleOpen
        {
            get
            {
                int f = Time.frameCount;
                if (s_conFrame == f) return s_console;
                s_conFrame = f; s_console = false;
                // If Console.IsVisible throws, the open state for this frame stays false.
                try { s_console = Console.IsVisible(); }
                catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.ConsoleOpen", ex); }
                return s_console;
            }
        }

        private static readonly System.Collections.Generic.List<Canvas> s_conOverlays
            = new System.Collections.Generic.List<Canvas>();
        /// <summary>
        /// Last value passed to SetConsoleOverlays. Tick compares the current console state against
        /// it, so the Canvases are written only on a change.
        /// </summary>
        private static bool s_conHidden = false;
        /// <summary>Zgłasza Canvas sterowany stanem konsoli.</summary>
        internal static void RegisterConsoleOverlay(Canvas c)
        {
            if (c == null) return;
            for (int i = s_conOverlays.Count - 1; i >= 0; i--)
                if (s_conOverlays[i] == null) s_conOverlays.RemoveAt(i);
            s_conOverlays.Add(c);
            if (s_conHidden) c.enabled = false;
        }

        private static void SetConsoleOverlays(bool hide)
        {
            s_conHidden = hide;
            for (int i = s_conOverlays.Count - 1; i >= 0; i--)
            {
                Canvas c = s_conOverlays[i];
                if (c == null) { s_conOverlays.RemoveAt(i); continue; }
                // The enabled value comes from MagiaKonsola4208Rules.Draw, not simply from !hide.
                c.enabled = MagiaKonsola4208Rules.Draw(hide);
            }
        }

        // Canvas to NIE CanvasGroup: wyzerowane alpha nadal płaci GPU za rasteryzację.
        private static bool s_overHidden = false;
        private static void SetOverlays(bool hide)
        {
            // Stored before the loop so that a Canvas registered later picks up the same state in
            // RegisterOverlay.
            s_overHidden = hide;
            for (int i = s_overlays.Count - 1; i >= 0; i--)
            {
                Canvas c = s_overlays[i];
                if (c == null) { s_overlays.RemoveAt(i); continue; }
                c.enabled = !hide;
            }
        }

        internal static bool InGame
        {
            // Requires a local player and a Game instance, with no FejdStartup instance present.
            get { return Player.m_localPlayer != null && Game.instance != null
                         && FejdStartup.instance == null; }
        }

        /// <summary>HUD jest widoczny tylko w świecie, poza wczytywaniem, portalem,
        /// ukryciem przez gracza, śmiercią i przerywnikiem.</summary>
        internal static bool HudPlayableRule(bool inGame, bool loading, bool teleporting,
                                              bool userHidden, bool dead, bool cutscene)
        {
            return inGame && !loading && !teleporting && !userHidden && !dead && !cutscene;
        }

        /// <summary>Czy HUD może być teraz pokazany.</summary>
        internal static bool HudPlayable
        {
            get
            {
                if (!InGame) return false;
                // Loading already covers sleep, so the rule below receives loading as false.
                if (Loading) return false;            // wczytanie lub sen
                Player p = Player.m_localPlayer; if (p == null) return false;
                try
                {
                    bool dead     = p.IsDead();
                    bool teleport = p.IsTeleporting();
                    // Sleeping is also folded into the cutscene argument.
                    bool cut      = p.InCutscene() || p.IsSleeping();
                    bool userHid  = Hud.instance != null && Hud.IsUserHidden();
                    // inGame is passed as true because InGame was checked above.
                    return HudPlayableRule(true, false, teleport, userHid, dead, cut);
                }
                catch (System.Exception ex)
                { MagiaLog.Site("MagiaHudGate.HudPlayable", ex); return false; }
            }
        }

        /// <summary>Czy otwarty jest któryś z paneli magicznych.</summary>
        internal static bool PanelBlocksHud
        {
            get
            {
                try
                {
                    // Panels are checked in order, and the first open one returns true. If any
                    // IsOpen throws, the error is logged and the result is false.
                    if (MagiaPillarPanel.IsOpen) return true;
                    if (MagiaEnchantPanel.IsOpen) return true;
                    if (MagiaRuneStationPanel.IsOpen) return true;
                    if (MagiaAltarPanel.IsOpen) return true;
                    if (MagiaMyCirclesPanel.IsOpen) return true;
                    if (MagiaPortalPanel.IsOpen) return true;
                    if (MagiaOdynPanel.IsOpen) return true;
                    if (MagiaJewelryPanel.IsOpen) return true;
                    if (GrimuarUI.IsOpen) return true;
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.PanelBlocksHud", ex); }
                return false;
            }
        }

        /// <summary>Przełącza nakładki i czyści HUD po wyjściu ze świata.</summary>
        internal static void Tick()
        {
            bool con = ConsoleOpen;
            // Both overlay lists are considered on every call, whether or not the player is in the
            // world. SetOverlays runs only when the hide decision differs from s_overHidden.
            bool hide = MagiaKonsola4208Rules.HideOverlay(Loading, con);
            if (hide != s_overHidden) SetOverlays(hide);
            if (con != s_conHidden) SetConsoleOverlays(con);
            // While in the world, Tick records that fact and stops here.
            if (InGame) { s_wasIn = true; return; }
            // On the first call after leaving, a full clear runs once. Later out-of-world calls
            // only hide the book status HUD, each time they run.
            if (s_wasIn) { s_wasIn = false; HideAll("wyjście ze świata"); return; }
            MagiaBookStatusHud.Hide();
        }

        /// <summary>Sprawdza regułę HudPlayableRule dla każdego powodu ukrycia.</summary>
        internal static bool HudPlayableSelfTest(out string detail)
        {
            // Each check returns false, with detail naming the first case whose expected outcome
            // failed; "ok" means the no-reason case was wrongly hidden. detail stays empty when
            // all seven cases pass.
            detail = "";
            // Brak powodów: HUD widoczny.
            if (!HudPlayableRule(true, false, false, false, false, false)) { detail = "ok"; return false; }
            // Wczytywanie
            if (HudPlayableRule(true, true, false, false, false, false)) { detail = "loading"; return false; }
            // Portal
            if (HudPlayableRule(true, false, true, false, false, false)) { detail = "tp"; return false; }
            // userHidden
            if (HudPlayableRule(true, false, false, true, false, false)) { detail = "userHidden"; return false; }
            // dead
            if (HudPlayableRule(true, false, false, false, true, false)) { detail = "dead"; return false; }
            // cutscene
            if (HudPlayableRule(true, false, false, false, false, true)) { detail = "cut"; return false; }
            // poza światem
            if (HudPlayableRule(false, false, false, false, false, false)) { detail = "inGame"; return false; }
            return true;
        }

        /// <summary>Chowa i czyści wszystkie warstwy HUD oraz stan sesji.</summary>
        internal static void HideAll(string why)
        {
            // Each layer is cleared in its own try, so one failure does not stop the remaining
            // resets.
            try { MagiaBookStatusHud.SetCharges(""); MagiaBookStatusHud.Hide(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Status", ex); }
            try { MagiaBookSwitchHud.HideNow(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Switch", ex); }
            try { MagiaHintHud.ClearAll(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Hint", ex); }
            try { MagiaSideStatus.ClearAll(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Side", ex); }
            try { MagiaLowStatusHud.ClearAll(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Low", ex); }
            try { MagiaBookState.ResetForLogout(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.State", ex); }
            try { MagiaBeltState.ResetForLogout(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Belt", ex); }
            try { MagiaBeltSowilo.ResetForLogout(); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaHudGate.Sowilo", ex); }
            // Log is null-conditional, so with no logger the message is skipped, but the clearing
            // above has still happened.
            MagiaRunicznaPlugin.Log?.LogInfo("HUD (0.36.198): schowany i wyczyszczony – " + why);
        }
    }
}
