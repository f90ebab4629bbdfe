/*
 * Handles the grimoire window's key toggle, its automatic closing, and cursor capture, and draws
 * the bindrune and journal book pages. Each frame, Update reads the configured key through ReadKey
 * and toggles on a fresh press, subject to the CanToggle and OpenAllowed gates. Open and Close are
 * the only toggle paths that change _open, and they stamp frame counters that later frames use to
 * suppress repeat toggles and menu input. ApplyCursorOpen saves the cursor state on open, and
 * RestoreCursor puts it back on close, disable or destroy. The draw methods keep scroll positions
 * and measured content heights in instance fields between frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    // GRIMUAR – gracz OTWIERA klawiszem, sam się nie otwiera.
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// True only while an instance exists and its _open flag is set. A destroyed instance
        /// clears s_instance, so this then reports false.
        /// </summary>
        internal static bool IsOpen =>
            s_instance != null && s_instance._open;

        // Blokuje menu, gdy grimuar jest otwarty albo zamknięto go w tej
        // lub poprzedniej klatce.
        internal static bool BlocksMenu =>
            s_instance != null && (s_instance._open
                                   || s_instance._closedFrame == Time.frameCount
                                   || s_instance._closedFrame == Time.frameCount - 1);

        // Tylda bywa raportowana różnie – sprowadzamy ją do BackQuote.
        private static KeyCode NormalizeKey(KeyCode key)
        {
            // Only Tilde is remapped. Every other code passes through unchanged, including None,
            // which ReadKey then rejects.
            if (key == KeyCode.Tilde)
                return KeyCode.BackQuote;
            return key;
        }

        /// <summary>
        /// Odczyt klawisza bez wyjątków; błąd odczytu jest logowany tylko raz.
        /// </summary>
        private bool ReadKey(KeyCode key, out bool held)
        {
            // Cleared first so that the early return and the exception path both report the key as
            // not held.
            held = false;
            // With no key bound, or a code ZInput rejects, the press is reported as false and
            // input is never queried, so the grimoire cannot be toggled by key.
            if (key == KeyCode.None || !ZInput.IsKeyCodeValid(key)) return false;
            try
            {
                // Held state is read before the press. Update uses it to keep _wasDown true for as
                // long as the key stays down.
                held = ZInput.GetKey(key);
                return ZInput.GetKeyDown(key);
            }
            catch (Exception ex)
            {
                string msg = "Grimuar: odczyt klawisza " + key.ToString()
                           + " nieudany: " + ex.Message;
                // A failure is logged only when its text differs from the last logged tick error.
                // Update's tick and CanToggle errors share _lastTickError, so two alternating
                // errors are each logged again every time they swap.
                if (msg != _lastTickError)
                {
                    _lastTickError = msg;
                    MagiaRunicznaPlugin.Log.LogWarning(msg);
                }
                // A failed read counts as no press.
                return false;
            }
        }

        // Przy otwartym grimuarze kursor ma być odblokowany i widoczny.
        internal static void EnsureCursorFree()
        {
            // Each setting is written only when it differs from the wanted state. This can run
            // every frame while the grimoire is open.
            try
            {
                if (Cursor.lockState != CursorLockMode.None) ZCursor.LockState = CursorLockMode.None;
                if (!ZCursor.IsRequested || !Cursor.visible) ZCursor.Show();
            }
            catch (Exception ex)
            {
                // If ZCursor throws, Unity's Cursor is set directly, which still frees and shows
                // the pointer.
                MagiaLog.Site("GrimuarUI#L155", ex);
                // fallback
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
        }

        // Zapamiętuje stan kursora sprzed otwarcia; przywraca go RestoreCursor.
        private void ApplyCursorOpen()
        {
            // Only the first call after a restore takes the snapshot. A later call would otherwise
            // record the already freed state and lose the pre-open cursor.
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            EnsureCursorFree();
        }

        /// <summary>
        /// Does nothing without a saved snapshot, so repeated calls from Close, OnDisable and
        /// OnDestroy restore only once. The flag is cleared before restoring, so a failed restore
        /// is never retried with the same values.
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
            catch (Exception ex)
            {
                MagiaLog.Site("GrimuarUI#L183", ex);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

    /// <summary>
    /// Returns at once if already open. _openedFrame lets Update skip the Esc, player and death
    /// checks in the opening frame. _lastToggleFrame blocks a second toggle in the same frame. The
    /// stats cache is invalidated and flushed, and both text caches are invalidated, so the pages
    /// rebuild from current data. The grant level is synced before the cursor is freed.
    /// </summary>
    private void Open(string reason)
        {
            if (_open) return;
            _open = true;
            _openedFrame = Time.frameCount;
            _detailTab = 0;
            MagiaRuneStats.InvalidateCache();
            MagiaRuneStats.Flush(force: true);
            BookTextInvalidate();
            WhereTextInvalidate();
            _lastToggleFrame = Time.frameCount;
            SyncGrantLevelToSelection();
            ApplyCursorOpen();
            MagiaRunicznaPlugin.Log.LogInfo("Grimuar: otwarty (" + reason + ")");
        }

        /// <summary>
        /// The flush is isolated in its own try, so a failing flush still lets the window close and
        /// the cursor be restored. _closedFrame feeds BlocksMenu, which keeps reporting a block for
        /// this frame and the next one.
        /// </summary>
        private void Close(string reason)
        {
            if (!_open) return;
            try { MagiaRuneStats.Flush(force: true); } catch (Exception ex) { MagiaLog.Site("GrimuarUI.Close#1", ex); }
            _open = false;
            _lastToggleFrame = Time.frameCount;
            _closedFrame = Time.frameCount;
            RestoreCursor();
            MagiaRunicznaPlugin.Log.LogInfo("Grimuar: zamknięty (" + reason + ")");
        }

        /// <summary>
        /// Example: a selected rune found at level 6 gives 4, one at level 3 gives 3, and one not
        /// found or at level 0 gives 1. An out-of-range selection, including -1, also gives 1.
        /// </summary>
        private void SyncGrantLevelToSelection()
        {
            if (_selected < 0 || _selected >= Cards.Length) { _grantLevel = 1; return; }
            int lvl;
            if (TryFindRune(Cards[_selected], out lvl) && lvl > 0)
                _grantLevel = Mathf.Clamp(lvl, 1, 4);
            else
                _grantLevel = 1;               // nieznana/brak: domyślny poziom 1
        }

        /// <summary>
        /// Out-of-range indices and re-selecting the current card are ignored. This keeps the
        /// detail scroll position and grant level when the same card is clicked again.
        /// </summary>
        private void SelectRune(int index)
        {
            if (index < 0 || index >= Cards.Length) return;
            if (_selected == index) return;
            _selected = index;
            _detailScroll = Vector2.zero;
            SyncGrantLevelToSelection();
        }

        /// <summary>
        /// The frame order is: gate check, key read, open permission, edge-detected toggle, then
        /// auto-close checks, cursor enforcement and fade. The fade drops from 1 to 0 in 0.1 s of
        /// unscaled time (10 per second) once closed, so time scaling does not affect it.
        /// </summary>
        private void Update()
        {
            try
            {
                Player p = Player.m_localPlayer;
                bool canToggle = false;
            // An exception from CanToggle is treated as "cannot toggle" and logged once per
            // distinct message.
            try { canToggle = p != null && CanToggle(p); }
            catch (Exception tex) { string tm = "Grimuar CanToggle: " + tex.Message; if (tm != _lastTickError) { _lastTickError = tm; MagiaRunicznaPlugin.Log.LogWarning(tm); } canToggle = false; }

            // The configured key is read every frame, so a changed binding takes effect on the
            // next frame.
            KeyCode key = NormalizeKey(MagiaRunicznaPlugin.CodexKey.Value);
            bool held;
            bool pressed = ReadKey(key, out held);
            // bez księgi i bez odblokowanych run naciśnięcie nie otwiera
            if (pressed && !_open && !OpenAllowed(Player.m_localPlayer))
            {
                // This gate applies only while closed. An open grimoire can still be closed by key
                // after the player loses the book and all unlocks.
                pressed = false; held = false;
            }

                if (!canToggle)
                {
                    // While toggling is blocked, the edge state is dropped, so a key already held
                    // when the block ends does not count as a new press.
                    _wasDown = false;
                }
                else
                {
                    // Najwyżej jedno przełączenie na klatkę.
                    if (pressed && !_wasDown && _lastToggleFrame != Time.frameCount)
                    {
                        // Example: the key goes down at frame 50, and _wasDown is false while
                        // _lastToggleFrame is not 50, so the window toggles. Frame 51 then has
                        // pressed false and _wasDown true, so nothing happens.
                        if (_open) Close("klawisz " + key.ToString());
                        else Open("klawisz " + key.ToString());
                    }
                    // Including pressed covers a press whose held reading came back false, so that
                    // press is still recorded as down.
                    _wasDown = held || pressed;
                }

                // W klatce otwarcia Esc, brak gracza i śmierć nie są sprawdzane.
                if (_open && Time.frameCount != _openedFrame)
                {
                    // A throwing Esc read is logged and treated as not pressed, so the other close
                    // checks still run.
                    bool escPressed = false;
                    try { escPressed = ZInput.GetKeyDown(KeyCode.Escape); }
                    catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/GrimuarUI.Update#1", ex); }

                    // Only the first matching reason closes and is logged: Esc, then a missing
                    // local player, then death.
                    if (escPressed)
                    {
                        Close("Esc");
                    }
                    else if (p == null)
                    {
                        Close("brak gracza");
                    }
                    else if (p.IsDead())
                    {
                        Close("śmierć gracza");
                    }
                }

                // While GrimuarInputPatch.CameraPatched is false, the cursor is forced free on
                // every open frame, not only on the opening frame.
                if (_open && !GrimuarInputPatch.CameraPatched)
                    EnsureCursorFree();

                // Po zamknięciu grimuar wygasa.
                if (_open) _fade = 1f;
                else _fade = Mathf.MoveTowards(_fade, 0f, Time.unscaledDeltaTime * 10f);
            }
            catch (Exception ex)
            {
                // Any other tick failure is logged with its stack trace once per distinct message.
                // The rest of that frame's steps, including the fade, are skipped.
                string msg = "Grimuar tick: " + ex.GetType().Name + ": " + ex.Message;
                if (msg != _lastTickError)
                {
                    _lastTickError = msg;
                    MagiaRunicznaPlugin.Log.LogWarning(msg + "\n" + ex.StackTrace);
                }
                // Dropping the edge state means the next detected press is treated as fresh.
                _wasDown = false;
            }
        }

        /// <summary>
        /// The left page is a two-column grid of bindrune tiles, and a click sets _bindSel. The
        /// right page shows the selected bindrune's glyph, its component runes and a scrollable
        /// description.
        /// </summary>
        private void DrawBookBindrunes(Rect area)
        {
            Rect left, right;
            BookSpread(area, out left, out right);
            float k = UiScale;
            int count = MagiaRuneGlyphTable.BindStrokes.Length;
            // Keeps the selection inside the table, for example after the table shrinks. With an
            // empty table it becomes 0.
            if (_bindSel < 0 || _bindSel >= count) _bindSel = 0;

            float top = BookPageTitle(left, "Bindruny");
            // Rows round up. For example, 5 bindrunes give 3 rows, with the last row holding a
            // single tile.
            int rows = (count + 1) / 2;
            float gap = 8f * k;
            Rect grid = new Rect(left.x, top, left.width, left.yMax - top);
            float tileW = (grid.width - gap) / 2f;
            // Tiles share the grid height evenly, capped at 150 units. With k = 1, a grid 500 high
            // and 3 rows, (500 - 16) / 3 ≈ 161.3, so tiles are 150 high.
            float tileH = Mathf.Min(150f * k, (grid.height - (rows - 1) * gap) / rows);
            Color dim = new Color(0.5f, 0.5f, 0.55f, 0.75f);

            for (int i = 0; i < count; i++)
            {
                // The bindrune id is the tile index offset by 24. Tile 0 uses id 24, and the same
                // offset is applied to _bindSel below.
                int bindId = 24 + i;
                MagiaRuneId[] pair = BindPair(bindId);
                // A bindrune counts as known only with exactly two component runes and both
                // unlocked, unless test mode is on.
                bool known = pair.Length == 2 && (MagiaBookItem.IsTestMode
                    || (MagiaBookState.IsUnlocked(pair[0]) && MagiaBookState.IsUnlocked(pair[1])));
                Rect tile = new Rect(grid.x + (i % 2) * (tileW + gap), grid.y + (i / 2) * (tileH + gap), tileW, tileH);
                bool sel = i == _bindSel;
                bool hover = tile.Contains(Event.current.mousePosition);
                GUI.DrawTexture(tile, sel ? _lvlBgOn : _slotBg);
                DrawBorder(tile, sel ? 2f : 1f, (sel || hover) ? _goldSoft : _silverDim);

                // The glyph is a square inset 8k from the tile's top-left corner, with its side
                // equal to the tile height minus 16k.
                float glyphSize = tile.height - 16f * k;
                Rect glyphRect = new Rect(tile.x + 8f * k, tile.y + 8f * k, glyphSize, glyphSize);
                Texture2D glyph = MagiaBindrune.GlyphTexture(bindId);
                Color prev = GUI.color;
                // Unknown bindrunes are tinted grey. The previous GUI color is restored afterwards
                // so later drawing is unaffected.
                if (!known) GUI.color = dim;
                if (glyph != null) GUI.DrawTexture(glyphRect, glyph, ScaleMode.ScaleToFit);
                GUI.color = prev;

                float textX = glyphRect.xMax + 10f * k;
                float textW = tile.xMax - textX - 6f;
                string name = MagiaBindrune.Name(bindId);
                GUI.Label(new Rect(textX, tile.y + 6f * k, textW, tile.height * 0.5f),
                    known ? name : "<color=#8a8a92>" + name + "</color>", RichPlain(_detailHead));

                // The icon is capped at 30k or 28% of the tile height, whichever is smaller.
                float iconSize = Mathf.Min(30f * k, tile.height * 0.28f);
                float x = textX;
                for (int r = 0; r < pair.Length; r++)
                {
                    // A rune with no card index (negative) gets no icon, but its bordered frame is
                    // still drawn.
                    int card = CardIndexOf(pair[r]);
                    Rect iconRect = new Rect(x, tile.yMax - iconSize - 8f * k, iconSize, iconSize);
                    bool runeKnown = MagiaBookItem.IsTestMode || MagiaBookState.IsUnlocked(pair[r]);
                    if (!runeKnown) GUI.color = dim;
                    if (card >= 0) DrawIcon(iconRect, card, Cards[card]);
                    GUI.color = prev;
                    DrawBorder(iconRect, 1f, runeKnown ? _goldSoft : _silverDim);
                    // After the first icon, x moves 6k further, a "+" label is drawn 14k wide, and
                    // x advances another 16k before the second icon.
                    x = iconRect.xMax + (r == 0 ? 6f * k : 0f);
                    if (r == 0)
                    {
                        GUI.Label(new Rect(x, iconRect.y, 14f * k, iconSize), "+", _bookSmall);
                        x += 16f * k;
                    }
                }

                if (!known)
                    DrawLock(new Rect(tile.xMax - 20f * k, tile.y + 6f * k, 14f * k, 14f * k));

                // The style-less button covers the whole tile and is drawn after its content. A
                // click selects the tile and resets the description scroll to the top.
                if (GUI.Button(tile, GUIContent.none, GUIStyle.none))
                {
                    _bindSel = i;
                    _bindTextScroll = Vector2.zero;
                }
            }

            // Same 24-based offset as the grid, so the detail side always matches the selected
            // tile.
            int selId = 24 + _bindSel;
            MagiaRuneId[] selPair = BindPair(selId);
            float y = right.y;
            // The large glyph frame is 110k or 24% of the page width, whichever is smaller.
            float big = Mathf.Min(110f * k, right.width * 0.24f);
            Rect frame = new Rect(right.x + 8f, y, big, big);
            Color saved = GUI.color;
            GUI.color = new Color(0.9f, 0.72f, 0.38f, 0.1f);
            // A faint gold backing extends 6 px beyond the frame on every side.
            GUI.DrawTexture(new Rect(frame.x - 6f, frame.y - 6f, frame.width + 12f, frame.height + 12f), Texture2D.whiteTexture);
            GUI.color = saved;
            DrawBorder(frame, 1f, _goldSoft);
            Texture2D selGlyph = MagiaBindrune.GlyphTexture(selId);
            if (selGlyph != null)
                GUI.DrawTexture(new Rect(frame.x + 8f, frame.y + 8f, frame.width - 16f, frame.height - 16f), selGlyph, ScaleMode.ScaleToFit);

            float headX = frame.xMax + 18f * k;
            float headW = right.xMax - headX;
            string title = MagiaBindrune.Name(selId);
            // The title height is measured at the available width, so a wrapped title pushes the
            // lines below it down.
            float titleH = _bookTitle.CalcHeight(new GUIContent(title), headW);
            GUI.Label(new Rect(headX, y, headW, titleH), title, _bookTitle);

            string parts = "";
            for (int r = 0; r < selPair.Length; r++)
            {
                bool runeKnown = MagiaBookItem.IsTestMode || MagiaBookState.IsUnlocked(selPair[r]);
                // Each component rune is colored green if unlocked (or in test mode) and orange
                // otherwise, and the names are joined with "+".
                parts += (r > 0 ? "  +  " : "") + "<color=" + (runeKnown ? "#8fdf8f" : "#df8a6a") + ">"
                       + RuneName(selPair[r]) + "</color>";
            }
            GUI.Label(new Rect(headX, y + titleH + 4f, headW, 30f * k), parts, _bookSmall);
            GUI.Label(new Rect(headX, y + titleH + 34f * k, headW, 30f * k),
                "<i>" + MagiaLang.L("Wiązanie dwóch run – rysuj z przytrzymanym lewym Altem.",
                                    "A bond of two runes – draw while holding left Alt.") + "</i>", _bookSmall);
            // The header block is as tall as the glyph frame or the title plus its two lines,
            // whichever is taller.
            y += Mathf.Max(big, titleH + 64f * k) + 12f * k;
            DrawBookRule(new Rect(right.x, y, right.width, 1f));
            y += 12f * k;

            Rect textArea = new Rect(right.x, y, right.width, right.yMax - y);
            float pad = 8f * k;
            float bodyW = textArea.width - 26f - pad;
            // The text is looked up by the first component rune, with Light used when the pair is
            // empty. A null result becomes an empty body.
            string body = MagiaBindrune.GrimuarText(selPair.Length != 0 ? selPair[0] : MagiaRuneId.Light) ?? "";
            float bodyH = CalcH(body, _detailBody, bodyW);
            // The content is at least as tall as the view. The vertical scrollbar appears only
            // when the text plus padding overflows, and 26 px is kept clear for it.
            _bindTextScroll = GUI.BeginScrollView(textArea, _bindTextScroll,
                new Rect(0f, 0f, textArea.width - 26f, Mathf.Max(bodyH + pad, textArea.height)),
                false, bodyH + pad > textArea.height);
            GUI.Label(new Rect(pad, 0f, bodyW, bodyH), body, _detailBody);
            GUI.EndScrollView();
        }

        /// <summary>
        /// The left column holds quest progress and the right column holds chronicle statistics,
        /// days, milestones and notes. Each column scrolls independently, and its content height is
        /// measured while drawing and only applied on the next frame.
        /// </summary>
        private void DrawBookJournal(Rect area)
        {
            Rect left, right;
            BookSpread(area, out left, out right);
            float k = UiScale;

            float leftTop = BookPageTitle(left, MagiaLang.L("Ścieżka runisty", "Runecaster's path"));
            Rect leftView = new Rect(left.x, leftTop, left.width, left.yMax - leftTop);
            float leftW = leftView.width - 24f;
            _journalLeftScroll = GUI.BeginScrollView(leftView, _journalLeftScroll,
                new Rect(0f, 0f, leftW, Mathf.Max(leftView.height, _journalLeftH)), false, _journalLeftH > leftView.height);
            // The finally block pairs EndScrollView with BeginScrollView even if drawing throws,
            // keeping IMGUI's clip stack balanced.
            try
            {
                float y = 0f;
                MagiaQuests.Q next = MagiaQuests.Next();
                if (next != null)
                {
                    string head = MagiaLang.L(next.Pl, next.En);
                    string hint = MagiaLang.L(next.HintPl, next.HintEn);
                    float innerW = leftW - 32f * k;
                    float headH = CalcH(head, _detailHead, innerW);
                    float hintH = CalcH(hint, _detailBody, innerW);
                    Rect box = new Rect(0f, y, leftW, headH + hintH + 44f * k);
                    Color prev = GUI.color;
                    GUI.color = new Color(0.9f, 0.72f, 0.38f, 0.1f);
                    GUI.DrawTexture(box, Texture2D.whiteTexture);
                    GUI.color = prev;
                    DrawBorder(box, 1f, _goldSoft);
                    GUI.DrawTexture(new Rect(box.x, box.y, 3f, box.height), _goldSoft);
                    GUI.Label(new Rect(16f * k, y + 8f * k, innerW, 22f * k), MagiaLang.L("NASTĘPNY KROK", "NEXT STEP"), _bookSmall);
                    GUI.Label(new Rect(16f * k, y + 30f * k, innerW, headH), head, _detailHead);
                    GUI.Label(new Rect(16f * k, y + 32f * k + headH, innerW, hintH), hint, _detailBody);
                    y += box.height + 18f * k;
                }
                bool stage1Done = MagiaQuests.DoneCount(MagiaQuests.Stage1) == MagiaQuests.Stage1.Count;
                y = JournalStage(y, leftW, k, MagiaQuests.Stage1, MagiaLang.L("Etap I", "Stage I"), !stage1Done);
                y = JournalStage(y, leftW, k, MagiaQuests.Stage2, MagiaLang.L("Etap II", "Stage II"), stage1Done);
                // Stored for the next frame's scroll view, so the first frame after the content
                // grows may not scroll fully.
                _journalLeftH = y + 12f * k;
            }
            finally
            {
                GUI.EndScrollView();
            }

            float rightTop = BookPageTitle(right, MagiaLang.L("Kronika", "Chronicle"));
            Rect rightView = new Rect(right.x, rightTop, right.width, right.yMax - rightTop);
            float rightW = rightView.width - 24f;
            _journalRightScroll = GUI.BeginScrollView(rightView, _journalRightScroll,
                new Rect(0f, 0f, rightW, Mathf.Max(rightView.height, _journalRightH)), false, _journalRightH > rightView.height);
            try
            {
                float y = 0f;
                int unlocked = 0;
                int total = 0;
                // The total counts every value of MagiaRuneId, and the unlocked count checks each
                // one.
                foreach (MagiaRuneId id in Enum.GetValues(typeof(MagiaRuneId)))
                {
                    total++;
                    if (MagiaBookState.IsUnlocked(id)) unlocked++;
                }
                List<string> days = MagiaChronicle.Days();
                string[] values =
                {
                    unlocked.ToString() + "/" + total.ToString(),
                    days.Count.ToString(),
                    MagiaJournal.CountPrefix("znak.rozbrojony.").ToString()
                };
                string[] labels =
                {
                    MagiaLang.L("runy", "runes"),
                    MagiaLang.L("dni kroniki", "days"),
                    MagiaLang.L("dzikie znaki", "wild signs")
                };
                // Three cells separated by two gaps of 10k, so each cell is (rightW - 20k) / 3
                // wide.
                float cellW = (rightW - 20f * k) / 3f;
                for (int c = 0; c < 3; c++)
                {
                    Rect cell = new Rect(c * (cellW + 10f * k), y, cellW, 64f * k);
                    GUI.DrawTexture(cell, _slotBg);
                    DrawBorder(cell, 1f, _silverDim);
                    GUI.Label(new Rect(cell.x, cell.y + 4f * k, cell.width, 32f * k),
                        "<color=#e8c070>" + values[c] + "</color>", BookCentered(_detailHead));
                    GUI.Label(new Rect(cell.x, cell.y + 36f * k, cell.width, 24f * k), labels[c], BookCentered(_bookSmall));
                }
                y += 78f * k;

                // MagiaChronicle.Today is queried at most once per second of unscaled time.
                // Between queries, the cached text and day are reused.
                if (Time.unscaledTime >= _todayAt)
                {
                    _todayAt = Time.unscaledTime + 1f;
                    _todayText = MagiaChronicle.Today(out _todayDay);
                }
                // A negative day number yields a plain "Today" header. Empty text is replaced by a
                // default line.
                y = JournalEntry(y, rightW, k,
                    _todayDay >= 0 ? MagiaLang.L("Dziś – dzień ", "Today – day ") + _todayDay.ToString() : MagiaLang.L("Dziś", "Today"),
                    string.IsNullOrEmpty(_todayText)
                        ? MagiaLang.L("Dzień dopiero się zaczyna. Runy jeszcze milczą.", "The day has only begun. The runes are still silent.")
                        : _todayText,
                    true);
                if (days.Count == 0)
                    y = JournalEntry(y, rightW, k, "",
                        MagiaLang.L("Pierwsza karta zapisze się o świcie następnego dnia.", "The first page will be written at the next dawn."),
                        false);

                // Shows the first 12 entries in the order Days returns them, or all entries once
                // expanded.
                int shown = _chronAll ? days.Count : Mathf.Min(days.Count, 12);
                for (int d = 0; d < shown; d++)
                {
                    int day;
                    string text;
                    MagiaChronicleRules.SplitDay(days[d], out day, out text);
                    y = JournalEntry(y, rightW, k, MagiaLang.L("Dzień ", "Day ") + day.ToString(), text, false);
                }
                // The toggle appears only with more than 12 days. For example, 15 days show "Older
                // days (3)" until clicked.
                if (days.Count > 12)
                {
                    string toggle = _chronAll
                        ? MagiaLang.L("Pokaż tylko ostatnie dni", "Show only recent days")
                        : MagiaLang.L("Starsze dni (" + (days.Count - 12).ToString() + ")",
                                      "Older days (" + (days.Count - 12).ToString() + ")");
                    // If _tabFlat is null, _lvlOff is used for the button style.
                    if (GUI.Button(new Rect(0f, y, rightW, 32f * k), toggle, _tabFlat ?? _lvlOff))
                        _chronAll = !_chronAll;
                    y += 42f * k;
                }

                List<string> milestones = MagiaChronicle.Milestones();
                if (milestones.Count > 0)
                {
                    y = JournalHeading(y, rightW, k, MagiaLang.L("Kamienie milowe", "Milestones"));
                    foreach (string milestone in milestones)
                    {
                        int day;
                        string text;
                        MagiaChronicleRules.SplitDay(milestone, out day, out text);
                        y = Para(y, rightW, k, "◆ " + MagiaLang.L("Dzień ", "Day ") + day.ToString() + " – " + text, _detailBody);
                    }
                    y += 10f * k;
                }

                y = JournalHeading(y, rightW, k, MagiaLang.L("Wędrówki", "Travels"));
                y = Para(y, rightW, k, JournalBiomes(), _detailBody) + 8f * k;

                y = JournalHeading(y, rightW, k, MagiaLang.L("Dzikie znaki", "Wild signs"));
                string signs = "Odsłonięte we wzroku Mannaz: " + MagiaJournal.Count("znak.odkryty").ToString()
                             + "\nRozbrojone Redukcją: " + MagiaJournal.CountPrefix("znak.rozbrojony.").ToString()
                             + KindSplit("znak.rozbrojony.")
                             + "\nObudzone pod stopami: " + MagiaJournal.CountPrefix("znak.uruchomiony.").ToString()
                             + KindSplit("znak.uruchomiony.")
                             + "\nGwiezdne bryły z rytuału pentagramu: " + MagiaJournal.Count("gwiazda").ToString();
                y = Para(y, rightW, k, signs, _detailBody) + 8f * k;

                List<string> notes = MagiaJournal.Entries();
                if (notes.Count > 0)
                {
                    y = JournalHeading(y, rightW, k, MagiaLang.L("Drobne zapiski", "Small notes"));
                    foreach (string note in notes)
                        y = Para(y, rightW, k, "• " + note, _detailBody);
                }
                // Stored for the next frame, like the left column height.
                _journalRightH = y + 12f * k;
            }
            finally
            {
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Draws the stage header with a done/total counter and a progress bar, followed by one
        /// line per quest. The returned y is where the next block starts.
        /// </summary>
        private float JournalStage(float y, float w, float k, List<MagiaQuests.Q> stage, string head, bool current)
        {
            int done = MagiaQuests.DoneCount(stage);
            int total = stage.Count;
            GUI.Label(new Rect(0f, y, w * 0.6f, 32f * k), head, _detailHead);
            GUI.Label(new Rect(w * 0.6f, y, w * 0.4f, 32f * k), done.ToString() + " / " + total.ToString(),
                new GUIStyle(_bookSmall) { alignment = TextAnchor.MiddleRight });
            y += 34f * k;

            Rect bar = new Rect(0f, y, w, 6f * k);
            GUI.DrawTexture(bar, _slotBg);
            DrawBorder(bar, 1f, _silverDim);
            if (total > 0)
                GUI.DrawTexture(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * done / total, bar.height - 2f), _goldSoft);
            y += 16f * k;

            int hintsShown = 0;
            foreach (MagiaQuests.Q quest in stage)
            {
                bool isDone = MagiaQuests.IsDone(quest);
                string line = MagiaLang.L(quest.Pl, quest.En);
                float mark = 14f * k;
                float textW = w - mark - 14f * k;
                GUIStyle style = isDone ? _detailMutedLeft : _detailBody;
                float lineH = CalcH(line, style, textW);
                // The check mark is vertically centred against at most the first 30k of the line,
                // so it stays beside the first line of wrapped text.
                Rect markRect = new Rect(2f, y + (Mathf.Min(lineH, 30f * k) - mark) * 0.5f + 2f, mark, mark);
                if (isDone) GUI.DrawTexture(markRect, _goldSoft);
                else DrawBorder(markRect, 1f, current ? _goldSoft : _silverDim);
                GUI.Label(new Rect(mark + 12f * k, y, textW, lineH), line, style);
                y += lineH + 4f * k;

                // Only the current stage shows hints, and only for its first two unfinished quests
                // in list order.
                if (!isDone && current && hintsShown < 2)
                {
                    hintsShown++;
                    string hint = "<i>" + MagiaLang.L(quest.HintPl, quest.HintEn) + "</i>";
                    float hintH = CalcH(hint, _detailMutedLeft, textW);
                    GUI.Label(new Rect(mark + 12f * k, y, textW, hintH), hint, _detailMutedLeft);
                    y += hintH + 6f * k;
                }
            }
            return y + 16f * k;
        }

        /// <summary>
        /// Draws the heading text, a thin translucent gold rule below it, and returns the y 8k
        /// under the rule.
        /// </summary>
        private float JournalHeading(float y, float w, float k, string head)
        {
            GUI.Label(new Rect(0f, y, w, 32f * k), head, _detailHead);
            y += 34f * k;
            Color prev = GUI.color;
            GUI.color = new Color(0.82f, 0.66f, 0.36f, 0.35f);
            GUI.DrawTexture(new Rect(0f, y, w, 1f), Texture2D.whiteTexture);
            GUI.color = prev;
            return y + 8f * k;
        }

        /// <summary>
        /// The box height is the date row plus the measured text plus padding on both sides. An
        /// empty date drops the date row entirely. Only today's entry gets a tinted background and
        /// border. Every entry gets a left stripe, drawn brighter for today.
        /// </summary>
        private float JournalEntry(float y, float w, float k, string date, string text, bool today)
        {
            float pad = 12f * k;
            float textW = w - 2f * pad - 6f;
            float dateH = string.IsNullOrEmpty(date) ? 0f : 26f * k;
            float textH = CalcH(text, _detailBody, textW);
            Rect box = new Rect(0f, y, w, dateH + textH + 2f * pad);
            Color prev = GUI.color;
            if (today)
            {
                GUI.color = new Color(0.9f, 0.72f, 0.38f, 0.08f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                GUI.color = prev;
                DrawBorder(box, 1f, _goldSoft);
            }
            GUI.color = new Color(0.82f, 0.66f, 0.36f, today ? 0.9f : 0.45f);
            GUI.DrawTexture(new Rect(box.x, box.y, 2f, box.height), Texture2D.whiteTexture);
            GUI.color = prev;
            if (dateH > 0f)
                GUI.Label(new Rect(pad + 6f, y + pad * 0.6f, textW, dateH), "<color=#e8c070>" + date + "</color>", _bookSmall);
            GUI.Label(new Rect(pad + 6f, y + pad * 0.6f + dateH, textW, textH), text, _detailBody);
            return y + box.height + 10f * k;
        }

        /// <summary>
        /// DrawGui is handed to MagiaGuiGate with a condition that is true only while open and
        /// while MagiaMyCirclesPanel is closed. Registering the instance makes the static IsOpen
        /// and BlocksMenu refer to this component.
        /// </summary>
        private void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "Grimoire",
                () => _open && !MagiaMyCirclesPanel.IsOpen, DrawGui);
            s_instance = this;
        }

        /// <summary>
        /// Closes without flushing stats, logging or stamping _closedFrame. Only the cursor is
        /// restored.
        /// </summary>
        private void OnDisable()
        {
            if (_open) { _open = false; RestoreCursor(); }
        }

        /// <summary>
        /// RestoreCursor is a no-op if OnDisable already restored it. s_instance is cleared only if
        /// it still points here, so another instance registered later is kept.
        /// </summary>
        private void OnDestroy()
        {
            RestoreCursor();
            if (_bookArt != null) { Destroy(_bookArt); _bookArt = null; }
            if (s_instance == this) s_instance = null;
        }

        /// <summary>
        /// Both tilde key codes show the same label.
        /// </summary>
        private static string FormatKeyName(KeyCode key)
        {
            if (key == KeyCode.BackQuote || key == KeyCode.Tilde) return "Tylda (~)";
            return key.ToString();
        }

        /// <summary>
        /// A missing player always returns false. Otherwise either owning the book or having any
        /// unlocked rune allows opening.
        /// </summary>
        internal static bool OpenAllowed(Player p)
        {
            return p != null && OpenRule(MagiaBookAccess.HasBookInInventory(p), AnyUnlocked());
        }

        /// <summary>
        /// Either condition alone is enough to open.
        /// </summary>
        internal static bool OpenRule(bool hasBook, bool anyUnlocked)
        {
            return hasBook || anyUnlocked;
        }

        // Czy gracz odblokował choć jedną runę.
        private static bool AnyUnlocked()
        {
            // Checks rune ids 0 to 23 and stops at the first unlocked one. Any exception is logged
            // and counts as none unlocked.
            try
            {
                for (int i = 0; i < 24; i++)
                    if (MagiaBookState.IsUnlocked((MagiaRuneId)i)) return true;
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.AnyUnlocked", ex); }
            return false;
        }

        private static bool CanToggle(Player p)
        {
            // Toggling is refused while text is being typed, while chat has focus, while any of
            // the listed game windows is visible, while the player is dead, in a cutscene or
            // teleporting, or while the radial HUD is active.
            if (MagiaHotkeyGate.Typing) return false;
            if (Chat.instance && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
                return false;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return false;
            if (Hud.InRadial()) return false;
            return true;
        }
    }
}
