/*
 * Shows a centred IMGUI window for one flight altar: its energy pool as a growing orb with a text
 * value, its heart slots, and a button that requests a Runic Heart. One persistent instance is
 * reused, and the static Target marks the window as open. Open runs its checks and creates the
 * instance if needed. Begin saves the cursor state and frees the cursor. Awake registers DrawGui
 * with MagiaGuiGate. Each frame, Update closes the window when the player, the altar or the
 * distance no longer qualify. Close clears Target, records the closing frame and restores the
 * cursor. DrawGui picks the classic layout or, when MagiaStructureDesign.On, DrawDesign.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Okno uzupełniania energii na ołtarzu lotu. Stan odczytywany z ołtarza;
    /// tu jest tylko wyświetlanie i wysyłanie intencji.
    /// </summary>
    public sealed class MagiaAltarPanel : MonoBehaviour
    {
        private static MagiaAltarPanel s_instance;
        internal static MagiaAltarPiece Target { get; private set; }
        /// <summary>
        /// The instance outlives each closing, so a null Target is what marks the window closed.
        /// </summary>
        internal static bool IsOpen => s_instance != null && Target != null;
        // Klatka zamkniecia: w tej i nastepnej klatce okno nadal blokuje menu gry.
        private static int s_closedFrame = -10;
        /// <summary>
        /// With the starting value of -10 this is false until the first Close. After closing at
        /// frame 100 it stays true at frames 100 and 101 and becomes false at frame 102.
        /// </summary>
        internal static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;
        // Skala calego okna z rozdzielczosci (jak Grimuar).
        private float _scale = 1f;

        /// <summary>
        /// Set only by the first Begin and cleared by RestoreCursor. Reopening on another altar
        /// while the window is open therefore keeps the cursor state from before the first opening,
        /// not the freed one.
        /// </summary>
        private bool _cursorSaved;
        private bool _prevVisible;
        private CursorLockMode _prevLock;
        private int _openedFrame;
        private GUIStyle _box, _title, _value, _btn;
        private Texture2D _bg, _edge, _slot, _iconAltar, _heartOn, _heartOff, _orb;
        // Sekcje okna (MagiaStructureDesign): ciało, zgaszone, nagłówek i Esc.
        private GUIStyle _body, _muted, _section, _close;
        /// <summary>
        /// _detailsHeight is the scroll content height measured on the last Repaint of DrawDesign.
        /// It is one frame behind the current content.
        /// </summary>
        private Vector2 _detailsScroll;
        private float _detailsHeight;

        /// <summary>
        /// Each refusal returns silently and leaves any window that is already open untouched. The
        /// access check runs last, so it only happens when no other game menu is showing.
        /// </summary>
        internal static void Open(MagiaAltarPiece pc)
        {
            if (pc == null || !pc.Valid) return;
            if (Player.m_localPlayer == null) return;
            if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;

            bool allowed = true;
            // If CheckAccess throws, the error is logged and allowed stays true, so the window
            // still opens.
            try { allowed = PrivateArea.CheckAccess(pc.transform.position); }
            catch (Exception e) { MagiaLog.Site("MagiaAltarPanel.Open", e); }
            if (!allowed) return;

            if (s_instance == null)
            {
                var go = new GameObject("MagiaOltarzPanel");
                // The GameObject survives scene loads, so later Open calls reuse the same instance
                // and its cached textures.
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<MagiaAltarPanel>();
            }
            s_instance.Begin(pc);
        }

        /// <summary>
        /// Does nothing when already closed, so s_closedFrame is not moved forward and the saved
        /// cursor state is not applied a second time.
        /// </summary>
        internal static void Close()
        {
            if (s_instance == null || Target == null) return;
            Target = null;
            s_closedFrame = Time.frameCount;
            s_instance.RestoreCursor();
        }

        /// <summary>
        /// Can run while the window is open for another piece. Target is then simply replaced, and
        /// _openedFrame restarts from this frame.
        /// </summary>
        private void Begin(MagiaAltarPiece pc)
        {
            Target = pc;
            _openedFrame = Time.frameCount;
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// Clears the flag before restoring, so it acts once per opening. It tries ZCursor first;
        /// if that throws, it logs the error and writes Unity's Cursor properties directly.
        /// </summary>
        private void RestoreCursor()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                ZCursor.LockState = _prevLock;
                if (_prevVisible) ZCursor.Show(); else ZCursor.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.RestoreCursor", e);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        private void Awake()
        {
            // The predicate keeps DrawGui from being called while no altar is targeted.
            MagiaGuiGate.Attach(gameObject, "Oltarz", () => Target != null, DrawGui);
        }

        private void Update()
        {
            if (Target == null) return;
            Player pl = Player.m_localPlayer;
            // The limit is a strict greater-than, so a player exactly 8 units away keeps the
            // window open. A destroyed or invalid altar also closes it.
            if (pl == null || pl.IsDead() || !Target.Valid ||
                Vector3.Distance(pl.transform.position, Target.transform.position) > 8f)
            {
                Close();
                return;
            }
            if (MagiaPanelClose.Now(_openedFrame))
            {
                Close();
                return;
            }
            // Re-freeing the cursor every frame keeps it usable if something else locks it while
            // the window is open.
            GrimuarUI.EnsureCursorFree();
        }

        private static Texture2D Solid(Color c)
        {
            // A 1×1 texture of one colour; Apply uploads the pixel so GUI.DrawTexture can stretch
            // it over any rectangle.
            Texture2D tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Called on every draw. The scale is recomputed each time, so resolution changes apply at
        /// once, while textures and styles are built only once. Classic scale: 1440 px height gives
        /// 1.333 and Sz(20) = 27; 720 px is clamped up to 1; 2160 px is clamped down to 1.55.
        /// </summary>
        private void EnsureStyles()
        {
            int Sz(float u) => Mathf.RoundToInt(u * _scale);
            _scale = MagiaStructureDesign.On
                ? MagiaStructureLayout.Scale(Screen.height)
                : Mathf.Clamp(Screen.height / 1080f, 1f, 1.55f);
            // The background and edge colours are picked from MagiaStructureDesign.On at this
            // first creation and kept afterwards.
            if (_bg == null)
            {
                _bg = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Background
                    : new Color(0.125f, 0.133f, 0.150f, 0.97f));
                _edge = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Bronze
                    : new Color(0.31f, 0.32f, 0.345f, 1f));
                _slot = Solid(new Color(0.09f, 0.09f, 0.10f, 1f));
                _iconAltar = MagiaAltarModel.IconTexture(128);
                _heartOn = MagiaAltarModel.HeartTexture(true, 64);
                _heartOff = MagiaAltarModel.HeartTexture(false, 64);
                _orb = MagiaAltarModel.OrbTexture(128);
            }
            if (_title == null)
            {
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _title = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _value = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            }
            // _muted and _section copy _body, so they inherit its word wrap and differ only in
            // colour and weight.
            if (_body == null)
            {
                _body = new GUIStyle(GUI.skin.label)
                {
                    wordWrap = true,
                    normal = { textColor = new Color(0.91f, 0.88f, 0.81f) },
                };
                _muted = new GUIStyle(_body)
                { normal = { textColor = new Color(0.68f, 0.68f, 0.65f) } };
                _section = new GUIStyle(_body)
                { fontStyle = FontStyle.Bold, normal = { textColor = MagiaStructureDesign.Gold } };
                _close = new GUIStyle(_btn);
            }
            // Button skins are reapplied on every call, but only in design mode.
            if (MagiaStructureDesign.On)
            {
                MagiaStructureDesign.Button(_btn, _slot, _edge);
                MagiaStructureDesign.Button(_close, _bg, _edge);
            }
            _body.fontSize = Sz(20f); _muted.fontSize = Sz(18f); _section.fontSize = Sz(24f);
            _close.fontSize = Sz(18f); _title.fontSize = Sz(36f); _value.fontSize = Sz(36f);
            _btn.fontSize = Sz(20f);
        }

        /// <summary>
        /// Draws four strips of thickness t along the inside of r, so the frame never extends past
        /// the rectangle.
        /// </summary>
        private static void Frame(Rect r, float t, Texture2D tex)
        {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        private void DrawGui()
        {
            MagiaAltarPiece pc = Target;
            if (pc == null) return;
            // Poza gra okno sie zamyka.
            if (!MagiaHudGate.InGame) { Close(); return; }
            EnsureStyles();
            if (MagiaStructureDesign.On)
            {
                DrawDesign(pc);
                return;
            }
            float s = _scale;
            float pad = 24f * s;
            float w = 560f * s;
            float h = 700f * s;
            // The classic window is 560×700 multiplied by the scale, centred on screen. It has no
            // close button; Update handles closing.
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none, _box);
            Frame(r, Mathf.Max(1f, 1.5f * s), _edge);

            float x = r.x + pad;
            float cw = r.width - 2f * pad;
            float y = r.y + pad;
            float iconSz = 84f * s;
            GUI.DrawTexture(new Rect(x, y, iconSz, iconSz), _slot);
            if (_iconAltar != null)
                GUI.DrawTexture(new Rect(x + 6f * s, y + 6f * s, iconSz - 12f * s, iconSz - 12f * s),
                    _iconAltar, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(x + iconSz + 18f * s, y, cw - iconSz - 18f * s, iconSz),
                "Ołtarz lotu", _title);
            MagiaAltarAnchor.DrawButton(
                pc, new Rect(x + cw - 250f * s, y + (iconSz - 60f * s) / 2f, 250f * s, 60f * s), _btn);
            y += iconSz + 14f * s;
            GUI.DrawTexture(new Rect(x, y, cw, Mathf.Max(1f, 2f * s)), _edge);
            y += 16f * s;

            // Kula fioletowa: rosnie od srodka wg stanu puli (0..Cap).
            float orbSz = 250f * s;
            Rect orbRect = new Rect(x + (cw - orbSz) / 2f, y, orbSz, orbSz);
            float pool = pc.Pool;
            float cap = MagiaAltar.Cap;
            // The drawn orb is the full box times OrbScale, centred in it. At s = 1, a factor of
            // 0.5 draws 125 px inside the 250 px box, while the dim glow behind is always 278 px.
            float orbScale = MagiaAltarRules.OrbScale(pool, cap);
            float drawn = orbSz * orbScale;
            // GUI.color tints every later draw, so it is saved here and restored after the orb so
            // other elements are not tinted.
            Color oldCol = GUI.color;
            GUI.color = new Color(0.55f, 0.25f, 0.75f, 0.45f);
            GUI.DrawTexture(new Rect(orbRect.x - 14f * s, orbRect.y - 14f * s, orbSz + 28f * s, orbSz + 28f * s), _orb);
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            GUI.DrawTexture(new Rect(orbRect.center.x - drawn / 2f, orbRect.center.y - drawn / 2f, drawn, drawn), _orb);
            GUI.color = new Color(0.62f, 0.45f, 0.75f, 0.9f);
            Frame(new Rect(orbRect.center.x - orbSz / 2f, orbRect.center.y - orbSz / 2f, orbSz, orbSz),
                Mathf.Max(1f, 1.2f * s), _edge);
            GUI.color = oldCol;
            y += orbSz + 18f * s;

            GUI.Label(new Rect(x, y, cw, 56f * s), MagiaAltarRules.PoolText(pool, cap), _value);
            y += 56f * s + 22f * s;

            int maxH = MagiaAltar.HeartsMax;
            int gotH = pc.Hearts;
            float hsz = 78f * s;
            float hgap = 18f * s;
            // The heart row is centred by its total width. At s = 1 with three hearts it is 3·78 +
            // 2·18 = 270 px.
            float rowW = maxH * hsz + (maxH - 1) * hgap;
            for (int i = 0; i < maxH; i++)
            {
                Rect cell = new Rect(x + (cw - rowW) / 2f + i * (hsz + hgap), y, hsz, hsz);
                GUI.DrawTexture(cell, _slot);
                Frame(cell, Mathf.Max(1f, 1.2f * s), _edge);
                // Hearts light up from the left: the first gotH cells use the lit texture and the
                // rest use the unlit one.
                Texture2D ic = i < gotH ? _heartOn : _heartOff;
                GUI.DrawTexture(new Rect(cell.x + 8f * s, cell.y + 8f * s, hsz - 16f * s, hsz - 16f * s),
                    ic, ScaleMode.ScaleToFit);
            }
            y += hsz + 22f * s;

            float btnW = Mathf.Min(cw, 420f * s);
            float btnH = 60f * s;
            Rect btnRect = new Rect(x + (cw - btnW) / 2f, y, btnW, btnH);
            bool can = pc.CanAddHeartNow();
            bool oldEn = GUI.enabled;
            GUI.enabled = can;
            // The check on can repeats the test that already disabled the button, so RequestHeart
            // is sent only when CanAddHeartNow held in this same call.
            if (GUI.Button(btnRect, "Dodaj Runiczne Serce", _btn) && can)
                pc.RequestHeart();
            GUI.enabled = oldEn;
        }

        private void DrawDesign(MagiaAltarPiece pc)
        {
            float s = _scale;
            float pad = 26f * s;
            float gap = 18f * s;
            // Design-mode window size comes from MagiaStructureLayout rather than fixed numbers.
            float w = MagiaStructureLayout.AltarWidth(Screen.width, s);
            float h = MagiaStructureLayout.AltarHeight(Screen.height, s);
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(r, GUIContent.none, _box);
            Frame(r, Mathf.Max(1f, s), _edge);

            float x = r.x + pad;
            float y = r.y + pad;
            float cw = w - 2f * pad;
            float iconSz = 58f * s;
            float closeW = 128f * s;
            if (_iconAltar != null)
                GUI.DrawTexture(new Rect(x, y, iconSz, iconSz), _iconAltar, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(x + iconSz + gap, y, cw - iconSz - gap - closeW - gap, iconSz),
                "Ołtarz lotu", _title);
            if (GUI.Button(new Rect(r.xMax - pad - closeW, y + 8f * s, closeW, 42f * s), "Zamknij · Esc", _close))
            {
                Close();
                return;
            }
            y += iconSz + gap;
            GUI.DrawTexture(new Rect(x, y, cw, Mathf.Max(1f, s)), _edge);
            y += gap;

            float hintH = 36f * s;
            // The column height is the space between the divider and the hint line at the bottom.
            float areaH = r.yMax - pad - hintH - gap - y;
            // The left column takes 38% of the width that remains after the gap. With cw = 1000
            // and gap = 18 this gives leftW ≈ 373.2 and rightW ≈ 608.8.
            float leftW = (cw - gap) * 0.38f;
            float rightW = cw - leftW - gap;
            Rect left = new Rect(x, y, leftW, areaH);
            Rect right = new Rect(left.xMax + gap, y, rightW, areaH);

            // Tla obu kolumn; lewa: energia.
            GUI.DrawTexture(left, _slot);
            Frame(left, Mathf.Max(1f, s), _edge);
            GUI.DrawTexture(right, _slot);
            Frame(right, Mathf.Max(1f, s), _edge);
            float pool = pc.Pool;
            float cap = MagiaAltar.Cap;
            string unit = MagiaStructureDesign.Unit;
            GUI.Label(new Rect(left.x + gap, left.y + gap, left.width - 2f * gap, 34f * s),
                "Zapas energii", _section);
            // The smallest of the three limits wins. Subtracting 160·s from the area height leaves
            // room below the orb for the value text and the bar.
            float orbSz = Mathf.Min(new[] { 210f * s, left.width - 2f * gap, areaH - 160f * s });
            Rect orb = new Rect(left.center.x - orbSz / 2f, left.y + 68f * s, orbSz, orbSz);
            float drawn = orbSz * MagiaAltarRules.OrbScale(pool, cap);
            Color oldCol = GUI.color;
            GUI.color = new Color(0.75f, 0.65f, 0.9f, 0.22f);
            if (_orb != null) GUI.DrawTexture(orb, _orb, ScaleMode.ScaleToFit);
            GUI.color = Color.white;
            if (_orb != null)
                GUI.DrawTexture(new Rect(orb.center.x - drawn / 2f, orb.center.y - drawn / 2f, drawn, drawn),
                    _orb, ScaleMode.ScaleToFit);
            GUI.color = oldCol;

            float textY = orb.yMax + 14f * s;
            GUI.Label(new Rect(left.x + gap, textY, left.width - 2f * gap, 48f * s),
                MagiaAltarRules.PoolText(pool, cap) + " " + unit, _value);
            MagiaStructureDesign.Bar(new Rect(left.x + gap, textY + 58f * s, left.width - 2f * gap, 8f * s),
                MagiaStructureLayout.Ratio(pool, cap), _slot, _edge, Color.white);

            // Prawa kolumna: stan, miejsca na serca, akcje.
            Rect rightView = new Rect(right.x + gap, right.y + gap,
                right.width - 2f * gap, right.height - 2f * gap);
            float inner = rightView.width - 18f * s;
            // The content is at least as tall as the view, so the scroll bar only appears once a
            // measured height exceeds the view. Coordinates inside the view start at 0, which is
            // why DesignLabel draws at x = 0.
            _detailsScroll = GUI.BeginScrollView(rightView, _detailsScroll,
                new Rect(0f, 0f, inner, Mathf.Max(_detailsHeight, rightView.height)));
            float yy = 0f;
            // Checked in priority order: an unverified ship hides every other state, then flight,
            // then readiness, then a missing heart; otherwise more energy is asked for.
            string stateText = !pc.ShipVerified ? "Oczekiwanie na połączenie ze statkiem"
                : pc.Flying ? "Statek w locie"
                : pc.ReadyToStart() ? "Gotowy do lotu"
                : pc.Hearts < 1 ? "Dodaj Runiczne Serce" : "Uzupełnij energię";
            yy = DesignLabel("Stan ołtarza", _section, yy, inner);
            yy = DesignLabel(stateText, _body, yy + 5f * s, inner) + 20f * s;
            int maxH = MagiaAltar.HeartsMax;
            int gotH = pc.Hearts;
            yy = DesignLabel("Runiczne Serca · " + gotH + " / " + maxH, _section, yy, inner) + 10f * s;
            float hsz = 62f * s;
            float hgap = 10f * s;
            // Heart cells wrap into a grid. Slot i sits in column i % cols and row i / cols, so
            // with cols = 4, slot 5 lands in column 1 of row 1.
            int cols = MagiaStructureLayout.Columns(inner, hsz, hgap);
            for (int i = 0; i < maxH; i++)
            {
                Rect cell = new Rect((i % cols) * (hsz + hgap), yy + (i / cols) * (hsz + hgap), hsz, hsz);
                Frame(cell, Mathf.Max(1f, s), _edge);
                Texture2D ic = i < gotH ? _heartOn : _heartOff;
                if (ic != null)
                    GUI.DrawTexture(new Rect(cell.x + 7f * s, cell.y + 7f * s, hsz - 14f * s, hsz - 14f * s),
                        ic, ScaleMode.ScaleToFit);
            }
            yy += MagiaStructureLayout.Rows(maxH, cols) * (hsz + hgap) + 8f * s;
            bool oldEn = GUI.enabled;
            bool can = pc.CanAddHeartNow();
            // Combining with oldEn keeps the button disabled when the surrounding GUI is already
            // disabled.
            GUI.enabled = oldEn && can;
            if (GUI.Button(new Rect(0f, yy, inner, 48f * s), "Dodaj Runiczne Serce", _btn) && can)
                pc.RequestHeart();
            GUI.enabled = oldEn;
            yy += 66f * s;
            if (MagiaShipAnchor.On)
            {
                yy = DesignLabel("Kotwica statku", _section, yy, inner) + 8f * s;
                MagiaAltarAnchor.DrawButton(pc, new Rect(0f, yy, inner, 48f * s), _btn);
                yy += 62f * s;
            }
            GUI.EndScrollView();
            // The height is stored only on Repaint. The scroll view for the next frame uses it as
            // its content size.
            if (Event.current.type == EventType.Repaint) _detailsHeight = yy;

            GUI.Label(new Rect(x, r.yMax - pad - hintH, cw, hintH),
                "Przytrzymaj E na ołtarzu, aby uzupełnić energię.", _muted);
        }

        /// <summary>
        /// Measures the wrapped height of text for the given width, draws the label at x = 0 inside
        /// the current scroll view, and returns the y just below it so callers can stack labels.
        /// </summary>
        private static float DesignLabel(string text, GUIStyle style, float y, float width)
        {
            float heightNeeded = style.CalcHeight(new GUIContent(text), width);
            GUI.Label(new Rect(0f, y, width, heightNeeded), text, style);
            return y + heightNeeded;
        }
    }
}
