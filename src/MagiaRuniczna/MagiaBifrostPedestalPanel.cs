/*
 * Shows a pedestal panel for one pedestal piece and one player, drawn with immediate-mode GUI.
 * Open adds the panel as a component on the player's GameObject, and Close removes it. A single
 * static field tracks the open panel, and opening a new panel closes the previous one first. The
 * cursor state is saved and freed when the panel opens, and restored when it closes. Update closes
 * the panel when its conditions fail. OnGUI reads the pedestal's ZDO and the player's inventory,
 * sizes the window from the same spacing values it then walks a running y through, and turns
 * clicks into requests on the pedestal.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// Panel piedestału Bifrost rysowany w stylu MagiaPasChrome.
    internal sealed class MagiaBifrostPedestalPanel : MonoBehaviour
    {
        /// <summary>
        /// The panel that is currently open, or null when none is. Close clears it before
        /// destroying the component, and OnDisable clears it only while it still points at that
        /// instance.
        /// </summary>
        private static MagiaBifrostPedestalPanel s_open;
        internal static bool IsOpen
        {
            get { return s_open != null; }
        }

        /// <summary>
        /// Fixed colours for the green link and passage values, the unbind button's text and tint,
        /// and the fill and highlight of the two stock bars. MutedWarm is shared by labels and
        /// small hints.
        /// </summary>
        private static readonly Color OkGreen = new Color(0.55f, 0.77f, 0.47f, 1f);
        private static readonly Color DangerTxt = new Color(1f, 0.77f, 0.69f, 1f);
        private static readonly Color DangerTint = new Color(1f, 0.48f, 0.40f, 1f);
        private static readonly Color HeartFill = new Color(0.80f, 0.44f, 0.84f, 0.95f);
        private static readonly Color EssenceFill = new Color(0.90f, 0.40f, 0.75f, 0.98f);
        private static readonly Color EssenceHi = new Color(0.98f, 0.58f, 0.88f, 0.55f);
        private static readonly Color MutedWarm = new Color(0.70f, 0.64f, 0.55f, 1f);
        /// <summary>
        /// Frame of the most recent close. The starting value of -10 keeps BlocksMenu false at
        /// startup, because Time.frameCount - 1 is never below -1.
        /// </summary>
        private static int s_closedFrame = -10;

        /// <summary>
        /// True while the panel is open, and on the frame it closed and the frame after. Example:
        /// closed on frame 100, then on frame 101 the test 100 &gt;= 100 holds, and on frame 102
        /// the test 100 &gt;= 101 fails.
        /// </summary>
        public static bool BlocksMenu { get { return IsOpen || s_closedFrame >= Time.frameCount - 1; } }

        private MagiaBifrostPedestalPiece _ped;
        private Player _player;
        /// <summary>
        /// Time until which the unbind confirmation counts as armed. ConfirmArmed compares it with
        /// Time.time on each OnGUI. Every other button resets it to 0, so any other action cancels
        /// a pending confirmation.
        /// </summary>
        private float _unbindArmedUntil;
        private int _openedFrame;
        /// <summary>
        /// Lazily loaded essence icon, cached after the first successful load.
        /// </summary>
        private Texture2D _essIcon;
        /// <summary>
        /// Cursor state captured before the panel frees the cursor. _cursorSaved makes only the
        /// first capture count. Update calls SaveAndFreeCursor every frame, and a later capture
        /// would record the already freed cursor instead of the original state.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;
        private bool _cursorSaved;

        /// <summary>
        /// Does nothing if either argument is null. Close runs first, so a previous panel restores
        /// the cursor before this one saves it, and the new panel records the original state rather
        /// than the freed one.
        /// </summary>
        internal static void Open(MagiaBifrostPedestalPiece ped, Player player)
        {
            if (player == null || ped == null) return;
            Close();
            s_open = player.gameObject.AddComponent<MagiaBifrostPedestalPanel>();
            s_open._ped = ped;
            s_open._player = player;
            s_open._openedFrame = Time.frameCount;
            s_open.SaveAndFreeCursor();
        }

        /// <summary>
        /// s_open is cleared and the close frame stamped before the cursor is restored. This way
        /// OnDisable, which runs when Destroy takes effect, sees a different reference and leaves a
        /// newer panel alone. Each step has its own try, so a cursor failure still lets the
        /// component be destroyed.
        /// </summary>
        internal static void Close()
        {
            if (s_open == null) return;
            MagiaBifrostPedestalPanel p = s_open;
            s_open = null;
            s_closedFrame = Time.frameCount;
            try { p.RestoreCursor(); }
            catch (Exception e) { MagiaLog.Site("BifrostPed.CloseCursor", e); }
            try { UnityEngine.Object.Destroy(p); }
            catch (Exception e) { MagiaLog.Site("BifrostPed.CloseDestroy", e); }
        }

        /// <summary>
        /// Saves the cursor state only once per open. The call that frees the cursor runs every
        /// time, including each frame from Update.
        /// </summary>
        private void SaveAndFreeCursor()
        {
            try
            {
                if (!_cursorSaved)
                {
                    _prevLock = Cursor.lockState;
                    _prevVisible = Cursor.visible;
                    _cursorSaved = true;
                }
                GrimuarUI.EnsureCursorFree();
            }
            catch (Exception e) { MagiaLog.Site("BifrostPed.CursorSave", e); }
        }

        /// <summary>
        /// The flag is cleared before restoring, so the second call from OnDisable after Close
        /// returns at once and the restore happens only once. If the ZCursor calls throw, the same
        /// saved values are written straight to Unity's Cursor.
        /// </summary>
        private void RestoreCursor()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                ZCursor.LockState = _prevLock;
                if (_prevVisible) ZCursor.Show();
                else ZCursor.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("BifrostPed.CursorRestore", e);
                try { Cursor.lockState = _prevLock; Cursor.visible = _prevVisible; }
                catch (Exception e2) { MagiaLog.Site("BifrostPed.CursorRestore2", e2); }
            }
        }

        /// <summary>
        /// Covers the component being disabled or destroyed without Close, for example along with
        /// the player's GameObject. The cast to object compares references directly and skips
        /// Unity's overloaded equality, which treats destroyed objects as null.
        /// </summary>
        private void OnDisable()
        {
            if ((object)s_open == this) { s_open = null; s_closedFrame = Time.frameCount; }
            RestoreCursor();
        }

        /// <summary>
        /// Checks run in a fixed order and each closing case returns at once. The order is: missing
        /// pedestal or player, or a player that is not the local one; then the large map; then
        /// input; then a missing ZDO; then distance. Any exception also closes the panel.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_ped == null || _player == null || _player != Player.m_localPlayer)
                {
                    Close();
                    return;
                }
                // MagiaRaidho925Rules decides from the map-open state whether the panel must
                // close, and the log line records whether map target choosing was active at that
                // moment.
                if (MagiaRaidho925Rules.PanelClosesOnMap(LargeMapOpen()))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "Bifrost.Diag panel piedestału zamknięty: otwarta duża mapa (choosing=" +
                        MagiaBifrostMapView.Choosing + ")");
                    Close();
                    return;
                }
                // Podczas wyboru celu na mapie „Use" zatwierdza cel i nie zamyka panelu.
                if (ZInput.GetButtonDown("Use") && MagiaBifrostMapView.Choosing) return;
                // Each input read has its own try, so one failing binding does not stop the other
                // checks. Escape is read through both ZInput and Unity's Input, and the fallback
                // reads only Unity's Input.
                bool gamepadB = false;
                try { gamepadB = ZInput.GetButtonDown("JoyButtonB"); }
                catch (Exception e) { MagiaLog.Site("BifrostPed.PadB", e); }
                bool esc = false;
                try { esc = ZInput.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Escape); }
                catch (Exception e) { MagiaLog.Site("BifrostPed.Esc", e); esc = Input.GetKeyDown(KeyCode.Escape); }
                // Escape and gamepad B always close the panel. Inventory closes it only when no
                // map target is being chosen.
                if (esc || gamepadB || (ZInput.GetButtonDown("Inventory") && !MagiaBifrostMapView.Choosing))
                {
                    Close();
                    return;
                }
                if (_ped.ZdoPublic() == null)
                {
                    Close();
                    return;
                }
                // Closes once the player is more than 8 units from the pedestal, measured between
                // the two transform positions.
                if (Vector3.Distance(_player.transform.position, _ped.transform.position) > 8f)
                {
                    Close();
                    return;
                }
                // Frees the cursor again every frame the panel stays open. The saved original
                // state is untouched because _cursorSaved is already set.
                SaveAndFreeCursor();
            }
            catch (Exception e) { MagiaLog.Site("BifrostPed.PanelTick", e); Close(); }
        }

        /// <summary>
        /// Counts the large map as open only when the minimap instance and its large root exist and
        /// the root is active. It returns false on any exception.
        /// </summary>
        private static bool LargeMapOpen()
        {
            try
            {
                Minimap mm = Minimap.instance;
                return mm != null && mm.m_largeRoot != null && mm.m_largeRoot.activeSelf;
            }
            catch (Exception e) { MagiaLog.Site("BifrostPed.MapOpen", e); return false; }
        }

        /// <summary>
        /// Builds a fresh label style on every call. The font size is rounded and floored at 10;
        /// for example, size 7.2 rounds to 7 and becomes 10. Size, alignment, wrapping, clipping
        /// and colours are forced again after GamePanelSkin.Apply, so the skin cannot override
        /// them.
        /// </summary>
        private static GUIStyle Style(float size, Color col, bool bold, TextAnchor align, bool wrap = false)
        {
            GUIStyle st = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(10, Mathf.RoundToInt(size)),
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = align,
                wordWrap = wrap,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0)
            };
            st.normal.textColor = col;
            st.hover.textColor = col;
            st.active.textColor = col;
            st.onNormal.textColor = col;
            try { GamePanelSkin.Apply(st, size, col, false, bold); }
            catch (Exception e) { MagiaLog.Site("BifrostPed.Style", e); }
            // Po nałożeniu skóry ponownie wymuszamy rozmiar, wyrównanie, zawijanie i kolor.
            st.fontSize = Mathf.Max(10, Mathf.RoundToInt(size));
            st.alignment = align;
            st.wordWrap = wrap;
            st.clipping = TextClipping.Clip;
            st.normal.textColor = col;
            st.hover.textColor = col;
            st.active.textColor = col;
            return st;
        }

        /// <summary>
        /// Lowers the font size one point at a time until the text fits maxW or minSize is reached.
        /// It changes the given style in place and starts from its current size. Repeated calls on
        /// a shared style, such as btn for the heart, unbind and bind labels, can only shrink it
        /// further within one OnGUI pass.
        /// </summary>
        private static void FitInto(GUIStyle st, string text, float maxW, int minSize)
        {
            if (st == null || string.IsNullOrEmpty(text) || maxW < 8f) return;
            int size = st.fontSize;
            while (size > minSize && st.CalcSize(new GUIContent(text)).x > maxW)
            {
                size--;
                st.fontSize = size;
            }
        }

        /// <summary>
        /// On a failed load the field stays null, so the load is tried again on the next call.
        /// </summary>
        private Texture2D EssenceIcon()
        {
            if (_essIcon != null) return _essIcon;
            try { _essIcon = MagiaPillar.LoadTexture("MagiaRuniczna.Esencja.icon.png", false, true, false); }
            catch (Exception e) { MagiaLog.Site("BifrostPed.EssIcon", e); }
            return _essIcon;
        }

        /// <summary>
        /// Draws only during the Repaint event, because GUI.DrawTexture has no effect in layout or
        /// input events.
        /// </summary>
        private void DrawIcon(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
        }

        /// Pasek zasobu (serce / esencja) z lekkimi krawędziami.
        private void DrawStockBar(Rect r, float frac, float sc, Color fill, Color highlight)
        {
            // Draws a dark background, then four edge strips at least 1 pixel thick. For example,
            // sc 0.5 gives 0.75, which becomes 1. The fill is inset 1 pixel on each side, and its
            // width is the clamped fraction of width - 2; with width 500 and frac 0.4 it is 199.2
            // pixels.
            GUI.color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            float edge = Mathf.Max(1f, 1.5f * sc);
            GUI.color = new Color(0.35f, 0.28f, 0.18f, 0.75f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, edge), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - edge, r.width, edge), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, edge, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - edge, r.y, edge, r.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            float w = r.width - 2f;
            float h = r.height - 2f;
            float f = Mathf.Clamp01(frac);
            // Fractions at or below 0.001 draw no fill. The highlight covers the top 35 percent of
            // the fill height, with a minimum of 1 pixel.
            if (f > 0.001f)
            {
                Rect fr = new Rect(r.x + 1f, r.y + 1f, w * f, h);
                GUI.color = fill;
                GUI.DrawTexture(fr, Texture2D.whiteTexture);
                // Jaśniejszy pasek u góry wypełnienia.
                Rect hi = new Rect(fr.x, fr.y, fr.width, Mathf.Max(1f, fr.height * 0.35f));
                GUI.color = highlight;
                GUI.DrawTexture(hi, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Copies the passed style so the danger text colour does not leak into the caller's style.
        /// The red GUI.color tint applies only to this button and is restored afterwards. Disabled
        /// buttons get a muted text colour.
        /// </summary>
        private bool DangerButton(Rect r, string label, GUIStyle style, float sc, bool enabled)
        {
            Color prev = GUI.color;
            GUI.color = DangerTint;
            GUIStyle st = new GUIStyle(style);
            Color txt = enabled ? DangerTxt : new Color(0.78f, 0.72f, 0.58f, 0.90f);
            st.normal.textColor = txt;
            st.hover.textColor = txt;
            st.active.textColor = txt;
            st.onNormal.textColor = txt;
            bool hit = MagiaPasChrome.Button(r, label, st, sc, enabled);
            GUI.color = prev;
            return hit;
        }

        private void OnGUI()
        {
            // Nothing is drawn while the console is open or the large map is shown. Update handles
            // closing for the map case.
            if (MagiaHudGate.ConsoleOpen) return;
            try
            {
                if (_ped == null) return;
                if (LargeMapOpen()) return;
                float sc = MagiaUiScaleRules.Panel(Screen.height);
                float panelW = 540f * sc;
                ZDO zdo = _ped.ZdoPublic();
                bool bound = MagiaBifrostPedestalPiece.IsLinked(zdo);
                int heartMax = MagiaBifrostBoot.HeartChargesMax();
                int hearts = 0;
                int essence = 0;
                int essenceMax = MagiaBifrostBoot.PedestalEssenceMax();
                float ringDist = 999f;
                bool ringKnown = false;
                bool hasPassage = false;
                int passMs = 0;
                // The heart count is read only when the heart flag in the ZDO is nonzero;
                // otherwise it stays 0. Ring distance and passage data are read only when a ZDO
                // exists.
                if (zdo != null)
                {
                    if (zdo.GetInt("mr_bf_serce", 0) != 0)
                        hearts = zdo.GetInt("mr_bf_skoki", 0);
                    essence = zdo.GetInt("mr_bf_esencja", 0);
                    ringKnown = MagiaBifrostPedestalPiece.TryLinkedRingDistance(zdo, _ped.transform.position, out ringDist);
                    ZDO ringZdo;
                    if (MagiaBifrostPedestalPiece.TryGetLinkedRing(zdo, out ringZdo) && ringZdo != null)
                        hasPassage = MagiaBifrostPiece.TryGetPassage(ringZdo, out passMs);
                }
                int invEssence = MagiaBifrostPedestalPiece.CountEssenceIn(
                    (_player != null ? _player.GetInventory() : null));
                int bifrostCount = 0;
                int bifrostLimit = MagiaBifrostBoot.BifrostLimit();
                try
                {
                    if (_player != null)
                        bifrostCount = MagiaBifrostPiece.CountMine(_player.GetPlayerID());
                }
                catch (Exception e) { MagiaLog.Site("BifrostPed.Limit", e); }
                // The armed state is evaluated once at the start of the pass. A click that arms
                // the unbind therefore shows the taller button and the hint from the next frame.
                bool unbindArmed = MagiaBifrostAudit914Rules.ConfirmArmed(Time.time, _unbindArmedUntil);
                bool showInsertHeart = MagiaBifrost936Rules.ShowInsert(
                    MagiaBifrostBoot.HeartTopUp, hearts, heartMax);
                bool essenceReady = MagiaBifrostAudit914Rules.EssenceRowEnabled(invEssence);
                float pad = MagiaPasChrome.ThinEdgePad(sc);
                float headerH = 40f * sc;
                float barH = 16f * sc;
                float icon = 30f * sc;
                float lineH = 0f, gap = 10f * sc, smallGap = 6f * sc;
                float btnTall = MagiaPasChrome.ButtonHeight(GUI.skin.button, sc, 45f * sc);
                float btnMid = MagiaPasChrome.ButtonHeight(GUI.skin.button, sc, 38f * sc);
                float btnSm = Mathf.Max(14f, 18f * sc);
                lineH = btnSm + 8f * sc;
                // Optional sections add height only when drawn. For example, with sc 1 and no
                // essence in the inventory, the hint adds 20 + 6 = 26.
                float invHintH = essenceReady ? 0f : 20f * sc + smallGap;
                float insertH = showInsertHeart ? btnMid + gap : 0f;
                float unbindExtra = bound && unbindArmed ? 16f * sc : 0f;
                float passageH = hasPassage ? lineH : 0f;
                // Sums the same steps the drawing code below advances y by. Any change to the
                // layout must be made in both places, or the window will be cut short or have
                // empty space at the bottom.
                float contentH = headerH + 12f * sc
                    + (icon + 4f * sc + barH + smallGap)
                    + (icon + 4f * sc + barH + lineH)
                    + lineH * 3f + passageH
                    + 8f * sc + btnTall + gap
                    + insertH + 16f * sc + btnMid + invHintH + gap
                    + (unbindArmed && bound ? btnTall : btnMid) + unbindExtra
                    + 8f * sc + 16f * sc;
                float panelH = pad * 2f + contentH;
                float px, py;
                // While a map target is being chosen, the window sits 24 * sc from the left and is
                // centred vertically. Otherwise it is centred horizontally and placed slightly
                // above the vertical centre. In both cases the top is kept at least 8 pixels from
                // the screen edge.
                if (MagiaBifrostMapView.Choosing)
                {
                    // Wybór celu na mapie: panel przy lewej krawędzi ekranu.
                    px = 24f * sc;
                    py = (Screen.height - panelH) * 0.5f;
                }
                else
                {
                    px = (Screen.width - panelW) * 0.5f;
                    py = (Screen.height - panelH) * 0.45f;
                }
                if (py < 8f) py = 8f;
                Rect panel = new Rect(px, py, panelW, panelH);
                MagiaPasChrome.WindowThin(panel, sc);
                Rect content = MagiaPasChrome.ContentRectThin(panel, sc);
                GUIStyle head = Style(28f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleLeft);
                GUIStyle body = Style(18f * sc, GamePanelSkin.Text, false, TextAnchor.MiddleLeft);
                GUIStyle bodyRight = Style(18f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleRight);
                GUIStyle muted = Style(18f * sc, MutedWarm, false, TextAnchor.MiddleLeft);
                GUIStyle mutedSt = Style(18f * sc, MutedWarm, false, TextAnchor.MiddleRight);
                GUIStyle greenSt = Style(18f * sc, OkGreen, true, TextAnchor.MiddleRight);
                GUIStyle btn = Style(20f * sc, GamePanelSkin.ButtonText, true, TextAnchor.MiddleCenter);
                GUIStyle btnBig = Style(22f * sc, GamePanelSkin.ButtonText, true, TextAnchor.MiddleCenter);
                GUIStyle btnSmall = Style(15f * sc, MutedWarm, false, TextAnchor.MiddleLeft);
                GUIStyle btnSmallR = Style(13f * sc, MutedWarm, false, TextAnchor.MiddleCenter);
                GUIStyle xStyle = Style(18f * sc, GamePanelSkin.Head, true, TextAnchor.MiddleCenter);
                GUIStyle lineBody = Style(15f * sc, GamePanelSkin.Text, false, TextAnchor.MiddleCenter);
                // cx and cw are fixed for the content area. y moves down as each row is drawn.
                float cx = content.x, cw = content.width, y = content.y;
                float xBtn = 28f * sc;
                // Nagłówek: ikona runy + tytuł.
                Texture2D slotTex = MagiaBeltAssets.SlotRune;
                if (slotTex != null)
                    DrawIcon(new Rect(cx, y + (headerH - 32f * sc) * 0.5f, 32f * sc, 32f * sc), slotTex);
                float titleX = cx + (slotTex != null ? 40f * sc : 0f);
                // The title width leaves room for the X button and an 8 * sc gap, then FitInto
                // shrinks the title to that width with a floor of 16 * sc.
                Rect titleR = new Rect(titleX, y, cw - (titleX - cx) - xBtn - 8f * sc, headerH);
                FitInto(head, "Piedestał Bifrostu", titleR.width, Mathf.RoundToInt(16f * sc));
                GUI.Label(titleR, "Piedestał Bifrostu", head);
                if (GUI.Button(new Rect(cx + cw - xBtn, y + (headerH - xBtn) * 0.5f, xBtn, xBtn), "X", xStyle))
                {
                    Close();
                    return;
                }
                y += headerH;
                // The separator line is drawn only on Repaint. The 12 * sc advance after it
                // happens in every event, so layout and input events use the same positions.
                if (Event.current != null && Event.current.type == EventType.Repaint)
                {
                    Color prev = GUI.color;
                    GUI.color = new Color(0.75f, 0.67f, 0.51f, 0.8f);
                    GUI.DrawTexture(new Rect(cx, y + 4f * sc, cw, Mathf.Max(1f, sc)), Texture2D.whiteTexture);
                    GUI.color = prev;
                }
                y += 12f * sc;
                // Serce zasilania.
                Texture2D heartIco = null;
                try
                {
                    Sprite hs = MagiaBifrostIcons.Heart();
                    if (hs != null) heartIco = hs.texture;
                }
                catch (Exception e) { MagiaLog.Site("BifrostPed.HeartIcon", e); }
                DrawStockRow(ref y, heartIco, "Serce", MagiaBifrostAudit914Rules.StockText(hearts, heartMax),
                    MagiaBifrostAudit914Rules.Frac(hearts, heartMax), true, sc, cx, cw, icon, barH,
                    lineH, bodyRight, body);
                y += smallGap;
                DrawStockRow(ref y, EssenceIcon(), "Esencja", MagiaBifrostAudit914Rules.StockText(essence, essenceMax),
                    MagiaBifrostAudit914Rules.Frac(essence, essenceMax), false, sc, cx, cw, icon, barH,
                    lineH, bodyRight, body);
                GUI.Label(new Rect(cx, y, cw, lineH), MagiaBifrostAudit914Rules.InventoryText(invEssence), mutedSt);
                y += lineH;
                bool linkValid = MagiaBifrostPedestalPiece.LinkCurrentlyValid(zdo, _ped.transform.position);
                // The lambda captures the local y and moves it down one line per call. The muted
                // label takes the left half of the row, and the value is drawn across the full
                // width with a right-aligned style, so both share the row.
                DrawValueRow lr = (lab, val, st) =>
                {
                    GUI.Label(new Rect(cx, y, cw * 0.5f, lineH), lab, muted);
                    GUI.Label(new Rect(cx, y, cw, lineH), val, st);
                    y += lineH;
                };
                lr("Krąg", MagiaBifrostAudit915Rules.CircleValue(bound, linkValid, ringKnown, ringDist),
                    linkValid ? greenSt : mutedSt);
                lr("Przejście", MagiaBifrostAudit914Rules.PassageValue(hasPassage, passMs), hasPassage ? greenSt : mutedSt);
                // The remaining-time row appears only when a passage was read, which matches
                // passageH in the height sum.
                if (hasPassage)
                    lr("Pozostało", MagiaBifrostAudit914Rules.RemainMmSs(passMs), bodyRight);
                lr("Limit kręgów", MagiaBifrostAudit914Rules.LimitText(bifrostCount, bifrostLimit), bodyRight);
                y += 8f * sc;
                // Przyciski.
                Rect btnMap = new Rect(cx, y, cw, btnTall);
                FitInto(btnBig, "Mapa celu", cw - 24f * sc, 14);
                // The pedestal reference is kept in a local before Close. The map is then opened
                // after the panel has cleared its static state and restored the cursor, and the
                // pass returns so nothing more is drawn.
                if (MagiaPasChrome.Button(btnMap, "Mapa celu", btnBig, sc, true))
                {
                    _unbindArmedUntil = 0f;
                    var capPedRef = _ped;
                    Close();
                    capPedRef.OpenLinkedDestinationMap();
                    return;
                }
                y += btnTall + gap;
                if (showInsertHeart)
                {
                    Rect btnHeart = new Rect(cx, y, cw, btnMid);
                    FitInto(btn, "Włóż serce", cw - 24f * sc, 14);
                    if (MagiaPasChrome.Button(btnHeart, "Włóż serce", btn, sc, true))
                    {
                        _unbindArmedUntil = 0f;
                        _ped.RequestMount(_player);
                    }
                    y += btnMid + gap;
                }
                GUI.Label(new Rect(cx, y, cw, 16f * sc), "Doładowanie esencji", btnSmall);
                y += 16f * sc + 2f * sc;
                float eGap = 8f * sc;
                // Splits the width into three equal buttons with two gaps. With cw 500 and sc 1,
                // each button is 161.33 wide, placed at cx, cx + 169.33 and cx + 338.67.
                float eGroup = (cw - eGap * 2f) / 3f;
                float eQ = cx, eT = cx + eGroup + eGap, eA = cx + (eGroup + eGap) * 2f;
                GUIStyle sub = new GUIStyle(btn);
                // A copy of btn is fitted to the longest label, "Wszystko", so all three buttons
                // share one font size. Clicks count only when essenceReady is true. The last
                // button passes 0 as the amount.
                FitInto(sub, "Wszystko", eGroup - 20f * sc, 12);
                if (MagiaPasChrome.Button(new Rect(eQ, y, eGroup, btnMid), "+1", sub, sc, essenceReady) && essenceReady) { _unbindArmedUntil = 0f; _ped.RequestFill(_player, 1); }
                if (MagiaPasChrome.Button(new Rect(eT, y, eGroup, btnMid), "+10", sub, sc, essenceReady) && essenceReady) { _unbindArmedUntil = 0f; _ped.RequestFill(_player, 10); }
                if (MagiaPasChrome.Button(new Rect(eA, y, eGroup, btnMid), "Wszystko", sub, sc, essenceReady) && essenceReady) { _unbindArmedUntil = 0f; _ped.RequestFill(_player, 0); }
                y += btnMid;
                if (!essenceReady)
                {
                    y += smallGap;
                    Rect lot = new Rect(cx + cw * 0.12f, y, cw * 0.76f, 20f * sc);
                    GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.92f);
                    GUI.DrawTexture(lot, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(lot, "Brak esencji w ekwipunku", lineBody);
                    y += 20f * sc;
                }
                y += gap;
                // Odłączenie od kręgu albo powiązanie z kręgiem w zasięgu.
                if (bound)
                {
                    // Unbinding takes two clicks. ClickUnbind decides from the armed state whether
                    // this click sends the unbind request or only arms the confirmation window
                    // through ArmConfirm.
                    string unbindLabel = MagiaBifrostAudit914Rules.UnbindLabel(unbindArmed);
                    float unbindH = unbindArmed ? btnTall : btnMid;
                    Rect btnUnbind = new Rect(cx, y, cw, unbindH);
                    FitInto(btn, unbindLabel, cw - 24f * sc, 14);
                    if (DangerButton(btnUnbind, unbindLabel, btn, sc, true))
                    {
                        bool execute, arm;
                        MagiaBifrostAudit914Rules.ClickUnbind(unbindArmed, out execute, out arm);
                        if (execute)
                        {
                            _unbindArmedUntil = 0f;
                            _ped.RequestUnbind(_player);
                        }
                        else
                        {
                            _unbindArmedUntil = MagiaBifrostAudit914Rules.ArmConfirm(Time.time);
                        }
                    }
                    y += unbindH;
                    // The hint line is drawn only while armed, which matches unbindExtra in the
                    // height sum.
                    if (unbindArmed)
                    {
                        GUI.Label(new Rect(cx, y, cw, 16f * sc), "Drugi klik odłącza od kręgu", btnSmallR);
                        y += 16f * sc;
                    }
                }
                else
                {
                    Rect btnBind = new Rect(cx, y, cw, btnMid);
                    FitInto(btn, "Powiąż z kręgiem w zasięgu", cw - 24f * sc, 13);
                    if (MagiaPasChrome.Button(btnBind, "Powiąż z kręgiem w zasięgu", btn, sc, true))
                    {
                        _unbindArmedUntil = 0f;
                        _ped.RequestBind(_player);
                    }
                    y += btnMid;
                }
                y += 8f * sc;
                GUI.Label(new Rect(cx, y, cw, 16f * sc), "Esc zamyka", btnSmallR);
            }
            catch (Exception e) { MagiaLog.Site("BifrostPed.PanelGui", e); }
        }

        /// <summary>
        /// Draws the icon, the label beside it and a right-aligned value on one row of icon height,
        /// then the bar below. It moves y0 down by icon + 2 * sc + barH.
        /// </summary>
        private void DrawStockRow(ref float y0, Texture2D ico, string label, string value, float frac, bool heart,
            float sc, float cx, float cw, float icon, float barH, float lineH,
            GUIStyle bodyRight, GUIStyle body)
        {
            if (ico != null) DrawIcon(new Rect(cx, y0, icon, icon), ico);
            GUI.Label(new Rect(cx + icon + 8f * sc, y0, cw * 0.45f, icon), label, body);
            GUI.Label(new Rect(cx, y0, cw, icon), value, bodyRight);
            y0 += icon + 2f * sc;
            Rect bar = new Rect(cx, y0, cw, barH);
            if (heart) DrawStockBar(bar, frac, sc, HeartFill, new Color(0.92f, 0.72f, 0.95f, 0.45f));
            else DrawStockBar(bar, frac, sc, EssenceFill, EssenceHi);
            y0 += barH;
        }

        /// <summary>
        /// Signature of the row-drawing lambda used in OnGUI, which takes a label, a value and the
        /// style for the value.
        /// </summary>
        private delegate void DrawValueRow(string lab, string val, GUIStyle valSt);
    }
}
