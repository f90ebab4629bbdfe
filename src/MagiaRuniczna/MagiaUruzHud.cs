/*
 * Draws a one-line gold HUD caption during Repaint, with a soft shadow and a dark eight-way
 * outline, placed next to the key bar and the game's panel by MagiaUruzHudRules.Place. Callers
 * must keep calling Set: Wants turns false 0.25 s of unscaled time after the last Set, so the
 * caption fades out without a Clear. Allowed hides the caption outside gameplay, when the HUD is
 * hidden, when the listed windows or text input are open, or when either bar is hidden. The style
 * is built on the first draw and reused; only its font size and text colour change on each pass.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Napis HUD z obrysem rysowany przez IMGUI (warstwa -910), umieszczany obok paska klawiszy
    /// i panelu gry; znika, gdy nie był odświeżany przez Set przez ponad 0,25 s.
    /// </summary>
    internal static class MagiaUruzHud
    {
        private static string s_text;
        /// <summary>
        /// Starts far in the past, so Wants is false before the first Set.
        /// </summary>
        private static float s_touch = -999f;
        private static GUIStyle s_st;

        /// <summary>Ustawia tekst napisu (pusty = brak) i odświeża czas jego aktualności.</summary>
        internal static void Set(string plain)
        {
            // Empty and null both become null, which Wants treats as nothing to show.
            s_text = string.IsNullOrEmpty(plain) ? null : plain;
            // Unscaled time keeps the 0.25 s window working while the game's time scale is slowed
            // or zero.
            s_touch = Time.unscaledTime;
        }

        internal static void Clear()
        {
            // Leaves s_touch alone, so a single later Set makes the caption visible again.
            s_text = null;
        }

        /// <summary>Czy jest tekst odświeżony w ciągu ostatnich 0,25 s.</summary>
        internal static bool Wants
        {
            // Example: after a Set at t=10.00, the caption still shows at 10.25 and is hidden at
            // 10.26.
            get { return s_text != null && Time.unscaledTime - s_touch <= 0.25f; }
        }

        // Napis tylko w grze, gdy HUD nie jest ukryty, nie są otwarte grimuar, ekwipunek, mapa,
        // konsola ani pole tekstowe i gdy paski są widoczne.
        private static bool Allowed()
        {
            // Any exception while querying the game's UI counts as not allowed, so the caption is
            // hidden and OnGUI keeps running.
            try
            {
                if (!MagiaHudGate.InGame) return false;
                if (Hud.instance != null && Hud.IsUserHidden()) return false;
                if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Minimap.IsOpen()
                    || Console.IsVisible() || TextInput.IsVisible()) return false;
                if (!MagiaKeyBar.StationBarVisible() || !MagiaKeyBar.PanelBarVisible()) return false;
                return true;
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaUruzHud.Allowed", e); return false; }
        }

        internal static void OnGUI()
        {
            try
            {
                // Only Repaint draws; Layout and input events return at once, before any text is
                // measured.
                if (Event.current == null || Event.current.type != EventType.Repaint || !Wants || !Allowed()) return;
                float w = Screen.width, h = Screen.height;
                float s = MagiaUruzHudRules.Scale(h);
                if (s_st == null)
                {
                    s_st = new GUIStyle(GUI.skin.label)
                    {
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                        wordWrap = false,
                        clipping = TextClipping.Overflow,
                    };
                }
                // Font size is worked out again on every repaint from the screen height, so a
                // change of resolution takes effect at once.
                int px = MagiaUruzHudRules.FontPx(h);
                s_st.fontSize = px;
                var size = s_st.CalcSize(new GUIContent(s_text));
                // The rects are only meaningful when their flags are true; Place receives both
                // flags alongside them.
                bool barLive = MagiaKeyBar.LastRect(out var bar);
                bool panelLive = MagiaKeyBar.VanillaPanel(out var panel);
                // Widens the panel by 8 px on each side and extends it 10 px upward (times s); its
                // bottom edge stays where it was.
                if (panelLive) panel = new Rect(panel.x - 8f * s, panel.y - 10f * s, panel.width + 16f * s, panel.height + 10f * s);
                float bh = size.y + 2f * s;
                float bx, by, bw;
                // The box is the text width plus 6*s, and the text height plus 2*s; when Place
                // returns false, nothing is drawn this frame.
                if (!MagiaUruzHudRules.Place(w, h, size.x + 6f * s, bh, barLive, bar.x, bar.y, bar.width, bar.height,
                    panelLive, panel.x, panel.y, panel.width, panel.height,
                    out bx, out by, out bw)) return;
                var rect = new Rect(bx, by, bw, bh);
                float o = MagiaUruzHudRules.OutlinePx(h);
                GUI.depth = -910;
                var old = GUI.color;
                // Miękki cień przesunięty w prawo w dół, potem ośmiokierunkowy ciemny obrys, na końcu tekst.
                s_st.normal.textColor = new Color(0f, 0f, 0f, 0.55f);
                GUI.Label(new Rect(rect.x + o * 1.5f, rect.y + o * 1.5f, rect.width, rect.height), s_text, s_st);
                var dark = new Color(0.04f, 0.03f, 0.02f, 0.95f);
                s_st.normal.textColor = dark;
                GUI.Label(new Rect(rect.x - o, rect.y, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x + o, rect.y, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x, rect.y - o, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x, rect.y + o, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x - o, rect.y - o, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x + o, rect.y + o, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x - o, rect.y + o, rect.width, rect.height), s_text, s_st);
                GUI.Label(new Rect(rect.x + o, rect.y - o, rect.width, rect.height), s_text, s_st);
                s_st.normal.textColor = new Color(0.91f, 0.78f, 0.42f, 1f);
                GUI.Label(rect, s_text, s_st);
                GUI.color = old;
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaUruzHud.OnGUI", e); }
        }
    }
}
