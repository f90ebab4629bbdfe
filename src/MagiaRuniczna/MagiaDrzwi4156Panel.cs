/*
 * Shows an IMGUI side panel for one rune door. A single scene-persistent instance, created on
 * first open, draws the door's flow, upkeep and size sliders, and sends slider changes and the
 * hold-to-charge button back to the door. Open stores the door as the static Target and saves the
 * cursor state once; Close clears Target, ends the door's pour and restores the cursor. Update
 * closes the panel when the player is missing or dead, is more than 8 m away, or
 * MagiaPanelClose.Now reports true.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    public sealed class MagiaDrzwi4156Panel : MonoBehaviour
    {
        private static MagiaDrzwi4156Panel s_inst;
        /// <summary>
        /// Holds the frame of the last Close. Starting at -10 keeps BlocksMenu false at startup.
        /// </summary>
        private static int s_closedFrame = -10;

        internal static MagiaDrzwi4156Gate Target { get; private set; }

        internal static bool IsOpen
        {
            get { return s_inst != null && Target != null; }
        }

        /// <summary>
        /// True while the panel is open and for the closing frame plus the next one. For example,
        /// if it closed at frame 100, it blocks at 100 and 101 but not at 102.
        /// </summary>
        internal static bool BlocksMenu
        {
            get { return IsOpen || s_closedFrame >= Time.frameCount - 1; }
        }

        /// <summary>
        /// Open is ignored without a door or local player, or while the grimoire, inventory, menu
        /// or minimap is open. Opening on another door while already open just retargets; the
        /// cursor state saved before the first open is kept until Close.
        /// </summary>
        internal static void Open(MagiaDrzwi4156Gate door)
        {
            if (door == null || Player.m_localPlayer == null) return;
            if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            if (s_inst == null)
            {
                var go = new GameObject("MagiaDrzwiPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaDrzwi4156Panel>();
            }
            Target = door;
            s_inst._openedFrame = Time.frameCount;
            if (!s_inst._cursorSaved)
            {
                s_inst._prevLock = Cursor.lockState;
                s_inst._prevVisible = Cursor.visible;
                s_inst._cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
        }

        internal static void Close()
        {
            if (s_inst == null || Target == null) return;
            // Target is cleared before EndPanelPour, so IsOpen is already false and a repeated
            // Close returns at the first check. A failure in EndPanelPour is logged and does not
            // stop the cursor from being restored.
            var door = Target;
            Target = null;
            s_closedFrame = Time.frameCount;
            try { door.EndPanelPour(); }
            catch (Exception e) { MagiaLog.Site("Drzwi4156.PanelEnd", e); }
            // The cursor is restored only if Open saved it. If ZCursor throws, the saved values
            // are written straight to Unity's Cursor.
            if (!s_inst._cursorSaved) return;
            s_inst._cursorSaved = false;
            try
            {
                ZCursor.LockState = s_inst._prevLock;
                if (s_inst._prevVisible) ZCursor.Show();
                else ZCursor.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaDrzwi4156Panel.Close", e);
                Cursor.lockState = s_inst._prevLock;
                Cursor.visible = s_inst._prevVisible;
            }
        }

        private void Awake()
        {
            // Draw is registered with a check on Target, so it runs only while a door is selected.
            MagiaGuiGate.Attach(gameObject, "Drzwi", () => Target != null, Draw);
        }

        private bool _cursorSaved;
        private bool _prevVisible;
        private CursorLockMode _prevLock;
        private int _openedFrame;

        private void Update()
        {
            if (Target == null) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() ||
                Vector3.Distance(p.transform.position, Target.transform.position) > 8f)
            {
                Close();
                return;
            }
            // Closes when MagiaPanelClose.Now reports true for the frame the panel opened.
            // Otherwise the cursor is freed again every frame.
            if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
            GrimuarUI.EnsureCursorFree();
        }

        private GUIStyle _title, _label, _btn;
        private float _sc = 1f;

        /// <summary>
        /// Returns false when the GUI skin or its label or button style is missing, and Draw then
        /// skips that call. Styles are created once, but font sizes are reset on every call because
        /// the scale follows the current screen size.
        /// </summary>
        private bool Styles()
        {
            if (GUI.skin == null || GUI.skin.label == null || GUI.skin.button == null) return false;
            GamePanelSkin.Ensure();
            _sc = GamePanelSkin.Scale(Screen.width, Screen.height);
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    font = GamePanelSkin.TitleFont,
                    normal = { textColor = GamePanelSkin.Head },
                    wordWrap = false
                };
                _label = new GUIStyle(GUI.skin.label)
                {
                    font = GamePanelSkin.BodyFont,
                    normal = { textColor = GamePanelSkin.Text },
                    wordWrap = true
                };
                _btn = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    font = GamePanelSkin.BodyFont,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = GamePanelSkin.ButtonText }
                };
            }
            _title.fontSize = GamePanelSkin.Size(22f, _sc);
            _label.fontSize = GamePanelSkin.Size(16f, _sc);
            _btn.fontSize = GamePanelSkin.Size(16f, _sc);
            return true;
        }

        private void Draw()
        {
            var d = Target;
            if (d == null || !Styles()) return;
            try
            {
                GUI.depth = -1000;
                float s = _sc;
                // The panel is 420×340 scaled, sits on the right with a scaled 24-unit margin and
                // is vertically centred. Its corner is never closer than 10 px to the screen's top
                // or left edge.
                float pw = 420f * s, ph = 340f * s;
                float m = 22f * s, rowH = 28f * s;
                float x = Mathf.Max(10f, Screen.width - pw - 24f * s);
                float y = Mathf.Max(10f, (Screen.height - ph) * 0.5f);
                var win = new Rect(x, y, pw, ph);
                GamePanelSkin.Window(win, s);
                float ix = win.x + m;
                float iy = win.y + m;
                float inner = pw - 2f * m;
                GamePanelSkin.Label(new Rect(ix, iy, inner - 44f * s, 28f * s),
                    MagiaLang.L("Runiczne drzwi", "Runic Door"), _title);
                var closeRect = new Rect(win.xMax - m - 36f * s, iy, 36f * s, 32f * s);
                if (GamePanelSkin.Button(closeRect, "×", _btn, s, false)) { Close(); return; }
                iy += 36f * s;
                float width = d.Width;
                float height = d.Height;
                float flow = d.Flow;
                float cap = d.Capacity;
                bool barrier = d.BarrierLive;
                bool attacking = d.AttackWindow;
                GamePanelSkin.Label(new Rect(ix, iy, inner, rowH),
                    MagiaLang.L("Przepływ: ", "Flow: ") + MagiaDrzwi4156Rules.ChargeText(flow, cap) +
                    (barrier ? MagiaLang.L(" (zapora włączona)", " (barrier on)") : MagiaLang.L(" (zapora wyłączona)", " (barrier off)")),
                    _label);
                iy += rowH;
                // Shows upkeep at the current size both idle and under attack. "(now)" is added
                // while the door's attack window is active.
                float upk = MagiaDrzwi4156Rules.UpkeepIdle(width, height);
                float upkAtk = MagiaDrzwi4156Rules.Upkeep(width, height, true);
                GamePanelSkin.Label(new Rect(ix, iy, inner, rowH + 8f * s),
                    MagiaLang.L("Utrzymanie ", "Upkeep ") + upk.ToString("0.00") + " Y/s" +
                    MagiaLang.L(", pod atakiem ", ", under attack ") + upkAtk.ToString("0.00") + " Y/s" +
                    MagiaLang.L(" (gdy włączona)", " (while on)") +
                    (attacking ? MagiaLang.L(" (teraz)", " (now)") : ""),
                    _label);
                iy += rowH + 10f * s;
                GamePanelSkin.Label(new Rect(ix, iy, inner, 22f * s),
                    MagiaLang.L("Szerokość: ", "Width: ") + width.ToString("0.00") + " m", _label);
                iy += 24f * s;
                float w2 = GUI.HorizontalSlider(new Rect(ix, iy, inner, 20f * s),
                    width, 1f, 8f);
                iy += 26f * s;
                GamePanelSkin.Label(new Rect(ix, iy, inner, 22f * s),
                    MagiaLang.L("Wysokość zapory: ", "Barrier height: ") + height.ToString("0.00") + " m", _label);
                iy += 24f * s;
                float h2 = GUI.HorizontalSlider(new Rect(ix, iy, inner, 20f * s),
                    height, 1.5f, 6f);
                iy += 32f * s;
                // Slider values in the ranges 1–8 and 1.5–6 are clamped by the rules. RequestSize
                // is sent only when a value moved by more than 0.001, so an untouched slider sends
                // nothing.
                w2 = MagiaDrzwi4156Rules.ClampWidth(w2);
                h2 = MagiaDrzwi4156Rules.ClampHeight(h2);
                if (Mathf.Abs(w2 - width) > 0.001f || Mathf.Abs(h2 - height) > 0.001f)
                    d.RequestSize(w2, h2);
                var pour = new Rect(ix, iy, inner, 40f * s);
                // RepeatButton reports true on GUI events while it is pressed, so PanelHold runs
                // repeatedly while the button is held. The invisible button takes the input, and
                // the skin draws the background and label over it.
                bool held = GUI.RepeatButton(pour, "", GUIStyle.none);
                GamePanelSkin.ButtonBack(pour, s, held, true, held);
                GamePanelSkin.Label(pour, MagiaLang.L("Przytrzymaj: napełnij przepływem", "Hold: charge with flow"), _btn);
                if (held) d.PanelHold();
            }
            catch (Exception e)
            {
                // Any exception while drawing is logged and closes the panel, so a failing draw
                // does not repeat every frame.
                MagiaLog.Site("MagiaDrzwi4156Panel.Draw", e);
                Close();
            }
        }
    }
}
