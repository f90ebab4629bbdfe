/*
 * Gates per-feature IMGUI drawing. Attach adds a disabled MagiaGuiDraw and a MagiaGuiGate to one
 * GameObject. On every Update the gate evaluates its predicate through Decide and combines the
 * result with loading and console state via MagiaKonsola4208Rules.DrawGui. It then toggles the
 * drawer's enabled flag, so the drawer's OnGUI runs only while drawing is wanted. The drawer sets
 * GUI.depth from DepthFor by name and keeps MagiaFlowWords.ModGui raised during the draw callback.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // Bramka rysowania GUI: w Update włącza lub wyłącza komponent MagiaGuiDraw,
    // który rysuje w OnGUI z głębokością wg DepthFor.
    public sealed class MagiaGuiGate : MonoBehaviour
    {
        // Paski HUD: ukrywane podczas ładowania.
        internal static readonly string[] HudNames =
        {
            "KulaPrzeplywu", "KulaZdrowia", "PasHud", "Hud2Frames", "PasekY", "PasekPodpowiedzi",
            "StatusMedytacji", "RuneDraw", "AlgizBar", "DanceBar", "LicznikOltarza"
        };

        /// <summary>
        /// Evaluated every frame by Update through Decide.
        /// </summary>
        internal Func<bool> Want;
        internal MagiaGuiDraw Drawer;
        internal string Name;
        internal bool HideOnLoading;

        public static MagiaGuiGate Attach(GameObject go, string name, Func<bool> want, Action draw)
        {
            // The drawer starts disabled, so nothing is drawn before the first Update decides.
            MagiaGuiDraw drawer = go.AddComponent<MagiaGuiDraw>();
            drawer.Draw = draw;
            drawer.Name = name;
            drawer.enabled = false;
            MagiaGuiGate gate = go.AddComponent<MagiaGuiGate>();
            gate.Want = want;
            gate.Drawer = drawer;
            gate.Name = name;
            // Only names listed in HudNames are hidden during loading.
            gate.HideOnLoading = Array.IndexOf(HudNames, name) >= 0;
            return gate;
        }

        internal static bool Decide(Func<bool> want, string name)
        {
            // A null predicate or a throwing one counts as "don't draw"; exceptions are logged
            // under the gate's name.
            if (want == null)
            {
                return false;
            }
            try
            {
                return want();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaGuiGate." + name, e);
                return false;
            }
        }

        private void Update()
        {
            if (Drawer == null)
            {
                return;
            }
            // The loading flag is passed as true only for HUD gates, and only while loading.
            bool draw = MagiaKonsola4208Rules.DrawGui(Decide(Want, Name), HideOnLoading, HideOnLoading && MagiaHudGate.Loading, MagiaHudGate.ConsoleOpen);
            // The enabled flag is written only when it changes.
            if (Drawer.enabled != draw)
            {
                Drawer.enabled = draw;
            }
        }

        // Głębokość OnGUI: kręgi najwyżej, potem panele, kule, pasek HUD i ramki HUD2;
        // pozostałe paski HUD 80, reszta -40.
        internal static int DepthFor(string name)
        {
            // A lower GUI.depth draws in front, so -1200 puts the circles above everything else
            // here.
            if (name == "MojeKregi")
            {
                return -1200;
            }

            if (IsMagiaPanel(name))
            {
                return -1000;
            }

            if (name == "KulaZdrowia" || name == "KulaPrzeplywu")
            {
                return -880;
            }

            if (name == "PasHud")
            {
                return -865;
            }

            if (name == "Hud2Frames")
            {
                return -860;
            }

            // HUD bars that aren't listed above draw behind the default depth of -40.
            if (HudNames != null && Array.IndexOf(HudNames, name) >= 0)
            {
                return 80;
            }

            return -40;
        }

        // Panele moda rysowane na wspólnej głębokości.
        internal static bool IsMagiaPanel(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            switch (name)
            {
                case "PanelZaklec":
                case "Przetwornik":
                case "Grimoire":
                case "Kolektor":
                case "Station":
                case "Oltarz":
                case "Pillar":
                case "Portal":
                case "Szlaki":
                case "Szafa":
                case "PanelBizuterii":
                    return true;
                default:
                    return false;
            }
        }

        // Samotest konwencji depth; wynik w detail.
        internal static bool SelfTestDepth(out string detail)
        {
            int p = DepthFor("Grimoire");
            int panel = DepthFor("PanelZaklec");
            int circ = DepthFor("MojeKregi");
            int pasHud = DepthFor("PasHud");
            int hud2 = DepthFor("Hud2Frames");
            int orb = DepthFor("KulaZdrowia");
            int jewelry = DepthFor("PanelBizuterii");
            // Requires circles in front of panels, all panels at the same depth, panels in front
            // of PasHud and the HUD2 frames, and the orbs and PasHud in front of the frames.
            if (circ >= p || p != panel || p >= pasHud || p >= hud2 || orb >= hud2 ||
                pasHud >= hud2)
            {
                detail = "depth Moje=" + circ + " panel=" + p + " pasHud=" + pasHud +
                    " frames=" + hud2 + " orb=" + orb;
                return false;
            }
            if (jewelry != p)
            {
                detail = "PanelBizuterii depth=" + jewelry + " want=" + p;
                return false;
            }
            detail = "ok panel=" + p + " jew=" + jewelry + " underHUD2";
            return true;
        }

        // Samotest lokalny (obsługa want, wyjątków i null, depth).
        internal static bool Smoke()
        {
            bool open = false;
            // The lambda captures open, so each Decide call sees its current value.
            bool start = !Decide(() => open, "smoke");
            open = true;
            bool on = Decide(() => open, "smoke");
            bool got = !Decide(null, "smoke");
            string depthDetail;
            bool depth = SelfTestDepth(out depthDetail);
            return start && on && got && depth;
        }
    }

    public sealed class MagiaGuiDraw : MonoBehaviour
    {
        internal Action Draw;
        internal string Name;

        private void OnGUI()
        {
            int depth = MagiaGuiGate.DepthFor(Name);
            // The depth is set before drawing and set again in finally, so a callback that changes
            // GUI.depth doesn't carry over.
            GUI.depth = depth;
            // The increment and decrement are paired through finally, so an exception in the
            // callback still restores the counter.
            MagiaFlowWords.ModGui++;
            try
            {
                Action a = Draw;
                if (a == null)
                {
                    return;
                }
                a();
            }
            finally
            {
                MagiaFlowWords.ModGui--;
                GUI.depth = depth;
            }
        }
    }
}
