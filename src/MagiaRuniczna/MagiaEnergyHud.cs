/*
 * Draws a second gauge over the game's eitr bar with IMGUI, showing MagiaEnergy's available energy
 * against its capacity. Awake registers Want and DrawGui with MagiaGuiGate under the key "PasekY".
 * Want requires the bar setting, a living local player and a HUD that is not hidden. On each
 * repaint, DrawGui asks MagiaEnergyRules whether and where to draw, then paints a track and a
 * coloured fill with one shared one-pixel texture.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaEnergyHud : MonoBehaviour
    {
        /// <summary>
        /// Reused on every repaint so no array is allocated per frame. Unity fills it as
        /// bottom-left, top-left, top-right, bottom-right, so indices 0 and 2 are opposite corners
        /// of the bar.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static Texture2D s_white;

        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "PasekY", Want, DrawGui);
        }

        internal static bool Want()
        {
            if (!MagiaEnergy.BarOn) return false;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return false;
            Hud h = Hud.instance;
            return h != null && h.m_eitrBarRoot != null && !Hud.IsUserHidden();
        }

        /// <summary>
        /// Returns three states so BarShow can tell "no animator" (-1) apart from a hidden bar (0)
        /// and a shown bar (1).
        /// </summary>
        private static int GameBarVisible(Hud h)
        {
            Animator a = h.m_eitrAnimator;
            return a == null ? -1 : (a.GetBool("Visible") ? 1 : 0);
        }

        private static void DrawGui()
        {
            try
            {
                Event e = Event.current;
                // OnGUI also runs for layout and input events, and drawing only on Repaint paints
                // the gauge once per frame.
                if (e == null || e.type != EventType.Repaint) return;
                Hud h = Hud.instance;
                if (h == null || h.m_eitrBarRoot == null) return;
                float avail = MagiaEnergy.Available;
                float cap = MagiaEnergy.Capacity;
                bool largeMap = false;
                // The map check has its own try. If it fails, the error is logged and largeMap
                // stays false, and the bar is still drawn.
                try
                {
                    Minimap m = Minimap.instance;
                    largeMap = m != null && m.m_mode == Minimap.MapMode.Large;
                }
                catch (Exception exMap) { MagiaLog.Site("MagiaEnergyHud.LargeMap", exMap); }
                if (!MagiaEnergyRules.BarShow(GameBarVisible(h), avail, cap, largeMap)) return;
                RectTransform rt = h.m_eitrBarRoot;
                rt.GetWorldCorners(s_corners);
                Canvas c = rt.GetComponentInParent<Canvas>();
                // WorldToScreenPoint needs a null camera for overlay canvases; other render modes
                // use the canvas's world camera.
                Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
                Vector2 lb = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
                Vector2 rb = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
                float gx;
                float gy;
                float gw;
                float gh;
                // GUI coordinates start at the top of the screen and screen coordinates at the
                // bottom, so the bottom-left y is flipped. For example, Screen.height 1080 and
                // lb.y 100 give 980. The width is the right x minus the left x.
                if (!MagiaEnergyRules.BarPlace(
                    lb.x, rb.x - lb.x, Screen.height - lb.y, out gx, out gy, out gw, out gh)) return;
                float gaugeX = gx;
                float gaugeY = gy;
                float gaugeW = gw;
                float gaugeH = gh;
                // Created lazily once. Apply(false, true) uploads the texture without mipmaps and
                // drops the CPU-side copy.
                if (s_white == null)
                {
                    s_white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    s_white.SetPixel(0, 0, Color.white);
                    s_white.Apply(false, true);
                }
                float f = MagiaEnergyRules.BarFraction(avail, cap);
                // The previous tint is restored afterwards so the track and fill colours don't
                // carry over into other GUI drawing.
                Color prev = GUI.color;
                GUI.color = MagiaUiSkin.BarTrack;
                GUI.DrawTexture(new Rect(gaugeX, gaugeY, gaugeW, gaugeH), s_white);
                if (f > 0f)
                {
                    GUI.color = Color.Lerp(MagiaUiSkin.BarFrom, MagiaUiSkin.BarTo, f);
                    // The fill width and colour both follow f. With f = 0.25 and a 200 px gauge,
                    // the fill is 50 px wide and its colour is a quarter of the way from BarFrom
                    // to BarTo.
                    GUI.DrawTexture(new Rect(gaugeX, gaugeY, gaugeW * f, gaugeH), s_white);
                }
                GUI.color = prev;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergyHud.DrawGui", ex); }
        }
    }
}
