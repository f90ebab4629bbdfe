/*
 * Draws the codex book with immediate-mode GUI, builds each section's text from rune cards, and
 * runs opening and closing. Update reads the toggle key each frame and calls Open or Close; Open
 * saves the cursor state before freeing the cursor, and Close gives it back. _open, _closedFrame
 * and _lastToggleFrame are shared between Update, the static IsOpen and BlocksMenu, and the draw
 * callback registered in Awake. DrawBookPage uses _bookSection to choose between the detail-tab
 * helpers and BookSectionText. The last helpers build step lines, check control texts against the
 * resolved card text, and compare a circle cast from the hand with the same rune in a pillar.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    // GRIMUAR — wewnętrzny ekran codex: otwierany klawiszem, nie blokuje gry w tle.
    // Zamyka się klawiszem, Esc i śmiercią gracza.
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Stacks one tab per BookSections entry inside a scroll view, which scrolls only when the
        /// tabs are taller than the area. For example, at UiScale 1 each tab takes 58 + 8 = 66 px,
        /// so six tabs need 396 px and fit in a 400 px area without a scrollbar.
        /// </summary>
        void DrawBookSideTabs(Rect area, RuneCard card)
        {
            float tabH = 58f * UiScale;
            float gap = 8f;
            float contentH = BookSections.Length * (tabH + gap);
            bool scroll = contentH > area.height;
            // Leaves 22 px for the vertical scrollbar when it is shown and 2 px otherwise, so tabs
            // never sit under the bar.
            float w = area.width - (scroll ? 22f : 2f);
            _bookSideScroll = GUI.BeginScrollView(area, _bookSideScroll,
                new Rect(0, 0, w, contentH), false, scroll);
            for (int i = 0; i < BookSections.Length; i++)
            {
                Rect r = new Rect(0, i * (tabH + gap), w, tabH);
                // Tab 1 takes its label from the rune's primary action, and tab 5 becomes
                // "Nasycenie" when SatSteps holds for the rune. Every other tab keeps its
                // BookSections name.
                string name = i == 1 ? BookLpmLabel(card.StatsId)
                    : i == 5 && SatSteps(card.StatsId) ? "Nasycenie" : BookSections[i];
                bool on = _bookSection == i;
                // The texture is chosen in this order: selected tab, then tab under the mouse,
                // then idle tab.
                GUI.DrawTexture(r, on ? _bookTabOn
                    : r.Contains(Event.current.mousePosition) ? _bookTabHover : _bookTabOff);
                if (GUI.Button(r, name, on ? _bookTabTextOn : _bookTabText))
                {
                    _bookSection = i;
                    // Resets the page scroll so that a newly chosen section starts at its top.
                    _bookTextScroll = Vector2.zero;
                    // Only tab 7 clears the MagiaRuneStats cache when chosen. The other tabs keep
                    // whatever is already cached.
                    if (i == 7) MagiaRuneStats.InvalidateCache();
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Puts the rune icon at the top right and the title with a locked or unlocked subtitle to
        /// its left, then a scrollable body below. Sections 5 and up are drawn by the detail-tab
        /// helpers, and lower sections are drawn from BookSectionText.
        /// </summary>
        void DrawBookPage(Rect page, RuneCard card)
        {
            Rect area = BookPageContentRect(page);
            // level is only used when the rune is unlocked; for a locked rune, _grantLevel is used
            // instead.
            int level; bool unlocked = TryFindRune(card, out level);
            // The icon size is capped at 26% of the content width. For example, with UiScale 1 and
            // a 300 px area it is min(112, 78) = 78 px.
            float iconSize = Mathf.Min(112f * UiScale, area.width * 0.26f);
            Rect icon = new Rect(area.xMax - iconSize - 18f * UiScale, area.y, iconSize, iconSize);
            DrawBorder(icon, 1f, _goldSoft); DrawIcon(icon, _selected, card);
            float topW = area.width - iconSize - 36f * UiScale;
            float titleH = _bookTitle.CalcHeight(new GUIContent(card.ShortName), topW);
            GUI.Label(new Rect(area.x, area.y, topW, titleH), card.ShortName, _bookTitle);
            string subtitle = unlocked ? "Odblokowana – pełna moc" : "Zablokowana w Księdze";
            GUI.Label(new Rect(area.x, area.y + titleH + 6f, topW, 50f * UiScale), subtitle, _bookSmall);
            // The body starts below whichever is taller, the icon or the title plus subtitle
            // space, with 16 px of margin added.
            float bodyTop = Mathf.Max(iconSize, titleH + 56f * UiScale) + 16f;
            // The body height never drops below BookTextPad, so a short page still gets a usable
            // scroll view.
            Rect textArea = new Rect(area.x, area.y + bodyTop, area.width, Mathf.Max(BookTextPad, area.height - bodyTop));
            // Reserves 26 px for the body's scrollbar.
            float viewW = textArea.width - 26f;

            float pad = BookTextPad * UiScale;
            // The text width is kept at 40 px or more, so very narrow pages still lay out.
            float innerW = Mathf.Max(40f, viewW - 2f * pad);
            if (_bookSection >= 5)
            {
                // Maps the section index to a detail tab: section 5 becomes 1, section 6 becomes
                // 2, and so on.
                int detailTab = _bookSection - 4;
                string sumText = FormatEitrSummary(card, unlocked ? level : _grantLevel);
                // The height is measured before drawing, because BeginScrollView needs the full
                // view size up front.
                float contentH = MeasureDetailTab(card, sumText, innerW, detailTab) + 2f * pad;
                _bookTextScroll = GUI.BeginScrollView(textArea, _bookTextScroll,
                    new Rect(0, 0, viewW, Mathf.Max(contentH, textArea.height)), false, contentH > textArea.height);
                // The group shifts the origin by the padding, so the detail helpers draw from
                // local coordinates 0,0.
                GUI.BeginGroup(new Rect(pad, pad, innerW, Mathf.Max(contentH, textArea.height)));
                DrawDetailTabContent(card, sumText, innerW, detailTab);
                GUI.EndGroup();
                GUI.EndScrollView();
                return;
            }
            BookSectionText(card, _bookSection, out string heading, out string text);
            float headH = _detailHead.CalcHeight(new GUIContent(heading), innerW) + 14f;
            float bodyH = _detailBody.CalcHeight(new GUIContent(text), innerW);
            // The total is the heading height (already including 14 px), plus the body, plus 16 px
            // of slack, plus padding above and below.
            float textTotal = headH + bodyH + 16f + 2f * pad;
            _bookTextScroll = GUI.BeginScrollView(textArea, _bookTextScroll,
                new Rect(0, 0, viewW, Mathf.Max(textTotal, textArea.height)),
                false, textTotal > textArea.height);
            GUI.Label(new Rect(pad, pad, innerW, headH), heading, _detailHead);
            GUI.Label(new Rect(pad, pad + headH, innerW, bodyH), text, _detailBody);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Insets the page by 36*scale on both sides plus a further 16*scale on the right, 28*scale
        /// at the top and 32*scale at the bottom. For example, at scale 1 a 600x800 page gives a
        /// 512x740 area. The height never goes below 24.
        /// </summary>
        static Rect BookPageContentRect(Rect page)
        {
            float scale = UiScale;
            float top = 28f * scale;
            float side = 36f * scale;
            return new Rect(page.x + side, page.y + top,
                page.width - side * 2f - 16f * scale, Mathf.Max(24f, page.height - top - 32f * scale));
        }

        /// <summary>
        /// Labels the primary-action tab: projectile runes get one label, Raidho gets its own, and
        /// all other runes get a generic one.
        /// </summary>
        static string BookLpmLabel(MagiaRuneId id)
        {
            switch (id)
            {
                case MagiaRuneId.Light:
                case MagiaRuneId.Kenaz:
                case MagiaRuneId.Tiwaz:
                case MagiaRuneId.Thurisaz:
                case MagiaRuneId.Laguz:
                    return "Pocisk";
                case MagiaRuneId.Raidho:
                    return "Skok / przelot";
                default:
                    return "Działanie LPM";
            }
        }

        /// <summary>
        /// Fills the heading and text for sections 0–4. The heading defaults to the BookSections
        /// entry and is replaced only in cases 0–2. The default branch serves every section above
        /// 3, and from DrawBookPage only section 4 reaches it.
        /// </summary>
        static void BookSectionText(RuneCard card, int section, out string heading, out string text)
        {
            heading = BookSections[section];
            switch (section)
            {
                case 0:
                    heading = "Opis runy";
                    // The Nordic lore text is preferred, and OneLiner is used when it is null.
                    text = WhereText(card.StatsId) + "\n\n" +
                           (MagiaLang.En ? "Description" : "Opis") + "\n" +
                           (card.LoreNordic ?? card.OneLiner) + "\n\n" + card.HowItWorks;
                    if (!string.IsNullOrEmpty(card.Troubleshoot))
                        text += "\n\nGdy nie działa\n" + card.Troubleshoot;
                    text += "\n\nBindruny\n" + BindrunesText(card.StatsId);
                    // The guardian line takes the rune id cast to byte. The whole block is skipped
                    // when the helper returns null.
                    var guard = MagiaWardGunRules.BookLine((byte)card.StatsId);
                    if (guard != null) text += "\n\nMoc Strażnika\n" + guard;
                    return;
                case 1:
                    heading = BookLpmLabel(card.StatsId);
                    text = BookLpmText(card) + "\n\nSterowanie\n" + card.ControlsE;
                    var chargeLine = ChargesText(card.StatsId);
                    // The charges line is added only for runes whose ChargesText is not null.
                    if (chargeLine != null) text += "\n\nŁadunki: " + chargeLine;
                    return;
                case 2:
                    heading = "Krąg i działanie E";
                    text = card.ControlsE ?? "Szczegóły działania znajdziesz w opisie runy.";
                    text += "\n\nDziałanie runy\n" + card.HowItWorks;
                    return;
                case 3:
                    // Each of the three enchant slots falls back to its own "none in this version"
                    // sentence when its helper returns null.
                    text = "Amulet\n" +
                        (AmuletText(card.StatsId) ?? "Ta runa nie ma działania amuletu w obecnej wersji.") +
                        "\n\nBroń\n" +
                        (WeaponText(card.StatsId) ?? "Ta runa nie ma zaklęcia broni w obecnej wersji.") +
                        "\n\nZbroja\n" +
                        (ArmourText(card.StatsId) ?? "Ta runa nie ma zaklęcia zbroi w obecnej wersji.");
                    text += EnchantChoicesText(card.StatsId);
                    return;
                default:
                    // PillarText returns the upkeep through an out parameter. Upkeep is appended
                    // only when it is non-empty, even if the main text fell back.
                    text = PillarText(card.StatsId, out string upkeep) ??
                        "Ta runa nie jest osadzana w słupie.";
                    if (!string.IsNullOrEmpty(upkeep))
                        text += "\n\nUtrzymanie: " + upkeep;
                    return;
            }
        }

        /// <summary>Opis LPM dla run z ładunkami, gdy <see cref="MagiaLightThrow"/> jest włączone;
        /// w pozostałych przypadkach opis z karty.</summary>
        static string BookLpmText(RuneCard card)
        {
            // Uses the card's own text unless throw mode is on and the rune has a charge key.
            if (!MagiaLightThrow.On || ChargeKey(card.StatsId) == null)
                return card.HowItWorks;
            string head = "Kliknięcie korzysta z darmowego podstawowego ładunku. Ładunki odnawiają się zgodnie z konfiguracją.";
            switch (card.StatsId)
            {
                case MagiaRuneId.Kenaz:
                    return head + " Przytrzymanie nasyca ogień przepływem i zwiększa obrażenia.";
                case MagiaRuneId.Light:
                    return head + " Przytrzymanie nasyca pocisk i wydłuża czas światła.";
                case MagiaRuneId.Tiwaz:
                    return head + " Przytrzymanie zwiększa siłę i czas efektów ograniczających przeciwnika.";
                case MagiaRuneId.Laguz:
                    return head + " Przytrzymanie zwiększa obrażenia od mrozu; odpychanie i rozmiar zachowują własne granice.";
                case MagiaRuneId.Thurisaz:
                    return head + " Przytrzymanie wzmacnia salwę. Liczba kolców ma osobną granicę.";
                case MagiaRuneId.Dagaz:
                    return head + " Przytrzymanie wydłuża działanie pola oczyszczania.";
                // A rune with a charge key but no dedicated sentence gets the generic charge
                // sentence followed by the card's text.
                default:
                    return head + "\n\n" + card.HowItWorks;
            }
        }

        /// <summary>
        /// Reports false while no instance exists.
        /// </summary>
        internal static bool IsOpen => s_instance != null && s_instance._open;

        /// <summary>
        /// Stays true in the frame the book closed and in the next one. Any caller checking it in
        /// those frames still sees the book as holding input.
        /// </summary>
        internal static bool BlocksMenu => s_instance != null
            && (s_instance._open || s_instance._closedFrame == Time.frameCount
                || s_instance._closedFrame == Time.frameCount - 1);

        // Tylda (~) jest odczytywana jako BackQuote.
        static KeyCode NormalizeKey(KeyCode key) =>
            key == KeyCode.Tilde ? KeyCode.BackQuote : key;

        /// <summary>
        /// Returns whether the key went down this frame and passes out whether it is held. A None
        /// or invalid key gives false for both. Read errors are logged, but only when the message
        /// differs from the last one logged.
        /// </summary>
        bool ReadKey(KeyCode key, out bool held)
        {
            held = false;
            if (key == KeyCode.None || !ZInput.IsKeyCodeValid(key)) return false;
            try { held = ZInput.GetKey(key, false); return ZInput.GetKeyDown(key, false); }
            catch (Exception e)
            {
                string msg = "Grimuar: odczyt klawisza " + key + " nieudany: " + e.Message;
                if (msg != _lastTickError)
                {
                    _lastTickError = msg;
                    MagiaRunicznaPlugin.Log.LogWarning(msg);
                }
                return false;
            }
        }

        // ── Kursor ─────────────────────────────────────────────────────────────────
        // Otwarta Księga musi mieć WOLNY kursor nad światem: zapamiętaj stan raz przy otwarciu,
        // ustaw go (ZCursor, z twardym fallbackiem na Cursor), a przy zamknięciu ODDAJ
        // zapamiętany stan.
        internal static void EnsureCursorFree()
        {
            // Tries ZCursor first. If ZCursor throws, it sets Unity's Cursor directly. Either path
            // only writes values that are not already free.
            try
            {
                if (Cursor.lockState != CursorLockMode.None) ZCursor.LockState = CursorLockMode.None;
                if (!ZCursor.IsRequested || !Cursor.visible) ZCursor.Show();
            }
            catch
            {
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
        }

        void ApplyCursorOpen()
        {
            // The state is saved only once per open. Later calls while open would otherwise
            // overwrite it with the already-freed cursor state.
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            EnsureCursorFree();
        }

        void RestoreCursor()
        {
            // The flag is cleared before restoring. A second call, such as OnDestroy after
            // OnDisable, then does nothing.
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try { ZCursor.LockState = _prevLock; if (_prevVisible) ZCursor.Show(); else ZCursor.Hide(); }
            catch
            {
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        // Otwarcie i zamknięcie: gra NIE jest zatrzymana w tle.
        void Open(string reason)
        {
            // Opening is idempotent, so a second call while open changes nothing.
            if (_open) return;
            _open = true;
            _openedFrame = Time.frameCount;
            _detailTab = 0;
            MagiaRuneStats.InvalidateCache();
            MagiaRuneStats.Flush(force: true);
            // Stamping the frame stops Update from toggling a second time in the same frame.
            _lastToggleFrame = Time.frameCount;
            // The grant level is synced before any draw that uses it for a locked rune.
            SyncGrantLevelToSelection();
            ApplyCursorOpen();
            MagiaRunicznaPlugin.Log.LogInfo("Grimuar: otwarty (" + reason + ")");
        }

        void Close(string reason)
        {
            if (!_open) return;
            // The flush is wrapped so that its failure cannot stop the state change and the cursor
            // restore below.
            try { MagiaRuneStats.Flush(force: true); }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.Close#1", e); }
            _open = false;
            _lastToggleFrame = Time.frameCount;
            // _closedFrame feeds BlocksMenu for this frame and the next.
            _closedFrame = Time.frameCount;
            RestoreCursor();
            MagiaRunicznaPlugin.Log.LogInfo("Grimuar: zamknięty (" + reason + ")");
        }

        void SyncGrantLevelToSelection()
        {
            // A selection outside Cards resets the level to 1.
            if (_selected < 0 || _selected >= Cards.Length) { _grantLevel = 1; return; }
            // The owned level is clamped to 1–4, so 6 gives 4. A rune that is not found, or has
            // level 0, gives 1.
            if (TryFindRune(Cards[_selected], out int hasLvl) && hasLvl > 0)
                _grantLevel = Mathf.Clamp(hasLvl, 1, 4);
            else
                _grantLevel = 1;
        }

        void SelectRune(int index)
        {
            if (index < 0 || index >= Cards.Length) return;
            // Selecting the same rune again keeps the current scroll position.
            if (_selected == index) return;
            _selected = index;
            _detailScroll = Vector2.zero;
            SyncGrantLevelToSelection();
        }

        // Wciśnięcia liczymy w Update, a klawiszy nie odczytujemy w OnGUI, bo GUI
        // działa tyle razy w klatce, ile Unity ma zdarzeń wejścia.
        // Klawisz jest ten sam co otwiera Księgę: naciskasz ponownie, kiedy chcesz wyjść.
        void Update()
        {
            try
            {
                var p = Player.m_localPlayer;

                bool canToggle = false;
                // If CanToggle throws, toggling counts as not allowed, and the message is logged
                // once until it changes.
                try { canToggle = p != null && CanToggle(p); }
                catch (Exception e)
                {
                    string m = "Grimuar CanToggle: " + e.Message;
                    if (m != _lastTickError) { _lastTickError = m; MagiaRunicznaPlugin.Log.LogWarning(m); }
                }

                var toggleKey = NormalizeKey(MagiaRunicznaPlugin.CodexKey.Value);
                bool down;
                // held receives ReadKey's return value, which is the went-down-this-frame flag.
                // down receives the still-held state.
                bool held = ReadKey(toggleKey, out down);
                // While the book is closed, a press from a player without access is wiped. Closing
                // is never blocked here.
                if (held && !_open && !OpenAllowed(Player.m_localPlayer)) held = down = false;

                // Menu, mapa, radialne (HUD.InRadial pilnuje CanToggle) i pauza blokują wejście.
                if (!canToggle) { _wasDown = false; }
                else
                {
                    // Toggles only on a fresh press, when the previous frame did not see the key
                    // and no toggle has already happened this frame.
                    if (held && !_wasDown && _lastToggleFrame != Time.frameCount)
                    {
                        if (_open) Close("klawisz " + toggleKey);
                        else Open("klawisz " + toggleKey);
                    }
                    // _wasDown stays true while the key is held, so holding the key does not
                    // toggle again.
                    _wasDown = held || down;
                }

                // On the opening frame, the checks for Esc, a missing player and death are
                // skipped.
                if (_open && Time.frameCount != _openedFrame)
                {
                    bool otherGui = false;
                    try { otherGui = ZInput.GetKeyDown(KeyCode.Escape, false); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuniczna/GrimuarUI.Update#1", e); }
                    // Checks in order: Esc, then no local player, then a dead player. Only the
                    // first match closes the book.
                    if (otherGui) Close("Esc");
                    else if (p == null) Close("brak gracza");
                    else if (p.IsDead()) Close("śmierć gracza");
                }

                // Re-frees the cursor every frame while the book is open, but only when the camera
                // patch is not active.
                if (_open && !GrimuarInputPatch.CameraPatched) EnsureCursorFree();

                float dt = Time.unscaledDeltaTime;
                // The fade jumps to 1 on open and falls at 10 per unscaled second after close,
                // reaching 0 about 0.1 s later.
                if (_open) _fade = 1f;
                else _fade = Mathf.MoveTowards(_fade, 0f, dt * 10f);
            }
            catch (Exception e)
            {
                string msg = "Grimuar tick: " + e.GetType().Name + ": " + e.Message;
                if (msg != _lastTickError)
                {
                    _lastTickError = msg;
                    MagiaRunicznaPlugin.Log.LogWarning(msg + "\n" + e.StackTrace);
                }
                // After a failure, the edge state is reset so the next frame starts from "not
                // pressed".
                _wasDown = false;
            }
        }

        void Awake()
        {
            // Registers DrawGui with the gate, using _open as its visibility test, and makes this
            // component the static instance.
            MagiaGuiGate.Attach(gameObject, "Grimoire", () => _open, DrawGui);
            s_instance = this;
        }

        // Bez tego wyłączenie komponentu w trakcie działania zostawia kursor wolny z zapamiętanym stanem
        // i brak właściciela, który go kiedykolwiek odda.
        void OnDisable()
        {
            // Closes without flushing or logging and returns the saved cursor state.
            if (_open) { _open = false; RestoreCursor(); }
        }

        void OnDestroy()
        {
            // A no-op when OnDisable has already restored the cursor. The static instance is
            // cleared only if it still points here.
            RestoreCursor();
            if (_bookArt != null)
            {
                Object.Destroy(_bookArt);
                _bookArt = null;
            }
            if (s_instance == this) s_instance = null;
        }

        static string FormatKeyName(KeyCode key)
        {
            // Both key codes share one label, matching NormalizeKey.
            if (key == KeyCode.BackQuote || key == KeyCode.Tilde)
                return "Tylda (~)";
            return key.ToString();
        }

        // Kto nie ma ani księgi, ani żadnej odblokowanej runy, nie wchodzi.
        internal static bool OpenAllowed(Player p)
        {
            // A null player is always refused.
            return p != null && OpenRule(MagiaBookAccess.HasBookInInventory(p), AnyUnlocked());
        }

        /// <summary>
        /// Either condition is enough: (false, true) gives true, and only (false, false) gives
        /// false.
        /// </summary>
        internal static bool OpenRule(bool hasBook, bool anyUnlocked) => hasBook || anyUnlocked;

        static bool AnyUnlocked()
        {
            try
            {
                // Checks rune ids 0–23 as bytes and stops at the first unlocked one. An exception
                // counts as none unlocked.
                for (int i = 0; i < 24; i++)
                    if (MagiaBookState.IsUnlocked((MagiaRuneId)(byte)i)) return true;
            }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.AnyUnlocked", e); }
            return false;
        }

        // Chat w trybie pisania blokuje wejście – bez tego litera klawisza wpadałaby do wiadomości.
        static bool CanToggle(Player p)
        {
            // The bool cast tests whether the Unity chat object exists before HasFocus is called.
            if ((bool)Chat.instance && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
                return false;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return false;
            if (Hud.InRadial()) return false;
            return true;
        }

        /// <summary>
        /// Builds five lines: one per step 1–4, then a fixed closing line. Step 1 applies at once,
        /// and later steps show their wait time from StepSec.
        /// </summary>
        internal static string[] PerthoStepLines()
        {
            var lines = new string[5];
            for (int step = 1; step <= 4; step++)
            {
                string when = step == 1
                    ? "od razu"
                    : "po " + MinSec(PerthoLuckRules.StepSec(step)) + " czekania";
                lines[step - 1] =
                    "Stopień " + step + " (" + when + "): " +
                    "unik " + PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(step)) +
                    "% (cios chybia, 0 obrażeń), w przeciwnym razie " + PerthoLuckRules.Pct(PerthoLuckRules.SoftOf(step)) +
                    "% szansy na cios słabszy o " + PerthoLuckRules.Pct(PerthoLuckRules.SoftCut[step - 1]) + "%.";
            }
            lines[4] = "Rezerwa Reanimacji 150, znak odrodzenia 700. Po ratunku 5 sekund nietykalności, potem do 15 sekund od ciosu obrażenia słabsze o 10–30%; przygotowanie trwa 1,5–3 sekundy.";
            return lines;
        }

        static string MinSec(float sec)
        {
            // Rounds to whole seconds and splits them into minutes and seconds. For example, 90.4
            // gives "1 min 30 s", 120 gives "2 min" and 30 gives "0 min 30 s".
            int s = (int)Math.Round(sec), m = s / 60, r = s % 60;
            return r == 0 ? m + " min" : m + " min " + r + " s";
        }

        /// <summary>
        /// Each of steps 1–3 covers a percent band from its own StepPct up to one less than the
        /// next step's. Step 4 covers from its own StepPct up to 100.
        /// </summary>
        internal static string[] MannazStepLines()
        {
            var lines = new string[5];
            const float range0 = 50f, range1 = 100f;
            for (int i = 1; i <= 4; i++)
            {
                int lo = MannazPlaceRules.StepPct(i);
                int hi = i < 4 ? MannazPlaceRules.StepPct(i + 1) - 1 : 100;
                float fuzz = MannazPlaceRules.StepFuzz(i);
                string window = i < 4
                    ? Num(range0 + (range1 - range0) * lo / 100f) + "–" + Num(range0 + (range1 - range0) * hi / 100f) + " m"
                    : Num(range1) + " m";
                lines[i - 1] =
                    "Stopień " + i + " – „" + MannazPlaceRules.StepName(i) + "” (nasycenie " +
                    (i < 4 ? lo + "–" + hi + "%" : "od " + lo + "%, pełny pierścień") +
                    "): " +
                    (fuzz > 0
                        ? "stwory i rzeczy jako mglista strefa „?” o promieniu " + Num(fuzz) + " m"
                        : "znacznik dokładnie na stworze (mały, wysoko, idzie za nim) i dokładnie na rudzie, miejscu czy kamieniu, bez strefy") +
                    "; zasięg " + window + ".";
            }
            lines[4] = "Koszt skanu nie zależy od stopnia i jest pobierany raz; oznaczenia trwają 2 minuty na każdym stopniu.";
            return lines;
        }

        /// <summary>
        /// Overlays live generated text onto the card, patches Dance text when hold casting is on,
        /// and finally converts costs when BookCostInY holds.
        /// </summary>
        static RuneCard Resolved(RuneCard c)
        {
            var live = MagiaBookTextGen.For(c.StatsId);
            if (c.StatsId == MagiaRuneId.Dance && MagiaCastFlow.HagalazHoldOn)
            {
                const string marker = "Ulv (";
                // Cuts everything from the first "Ulv (" onward. If the marker is absent, the old
                // text is kept and the new sentence is appended.
                int cut = c.HowItWorks != null ? c.HowItWorks.IndexOf(marker) : -1;
                if (cut >= 0) c.HowItWorks = c.HowItWorks.Substring(0, cut);
                // The full-saturation figures are computed at level 4 from the Dance plugin's
                // formulas.
                c.HowItWorks += "Przywołanie zbiera energię podczas trzymania LPM. Pełne kółko oznacza opłacony koszt bazowy; dalsza energia zwiększa zdrowie i czas życia. Ulv: podstawa " + Num(120f) + " Y daje " + Num(60f) + " s i " + Num(80f) + " zdrowia. Przy pełnym nasyceniu: " + Num(120f + RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.EitrChargeFor(4)) + " Y, " + Num(RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.UlvFlowLife(4, 1f)) + " s, " + Num(RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.UlvFlowHp(4, 1f)) + " zdrowia. Ugryzienie " + Num(RuneOfDanceMacabre.UlvRules.Bite(4)) + "; Ulv pozostaje bez gwiazdek.";
                c.ControlsE = "Krótkie LPM = kość. Przytrzymaj LPM, aby zbierać przepływ na przywołanie; puść po zebraniu minimum albo nasycaj dalej dla silniejszego efektu. Kółko myszy wybiera rodzaj. Celownik na wrogu: E = rozkaz Do ataku! Celownik na swoim przywołańcu: PPM przez 1,5 s = odeślij.";
            }
            if (live == null)
            {
                // With no live text, the card's own text is kept. Only a null HowItWorks gets the
                // placeholder and returns early, skipping the cost conversion.
                if (c.HowItWorks == null)
                {
                    c.HowItWorks = "(opis chwilowo niedostępny – błąd zapisany w dzienniku)";
                    c.ControlsE = "";
                    return c;
                }
            }
            else
            {
                // When live text exists, it replaces HowItWorks and ControlsE entirely, including
                // the Dance edits above.
                c.HowItWorks = live.How;
                c.ControlsE = live.Controls;
                c.LevelLines = live.Levels;
            }
            if (!BookCostInY) return c;
            return FlowCard(c, FlowNums());
        }

        static RuneCard Shown(RuneCard c)
        {
            // Only Name and OneLiner are translated, and only in English mode.
            if (!MagiaLang.En) return c;
            c.Name = MagiaLang.Tr(c.Name);
            c.OneLiner = MagiaLang.Tr(c.OneLiner);
            return c;
        }

        internal static string ControlsOf(MagiaRuneId id)
        {
            // Uses the first card with a matching id and returns an empty string when there is
            // none.
            foreach (var c in Cards)
                if (c.StatsId == id) return Resolved(c).ControlsE ?? "";
            return "";
        }

        // Samotest tekstów sterowania: sterowanie każdej z tych run wspomina „1,5”, a tekst
        // Księgi nie zawiera dawnych opisów prawego przycisku myszy.
        internal static bool BreakTextsHold()
        {
            // Eighteen runes whose resolved controls must each contain "1,5". The check stops at
            // the first one that fails.
            var ids = new[]
            {
                MagiaRuneId.Light, MagiaRuneId.Wunjo, MagiaRuneId.Dance, MagiaRuneId.Shelter,
                MagiaRuneId.Berkano, MagiaRuneId.Jeran, MagiaRuneId.Kenaz, MagiaRuneId.Raidho,
                MagiaRuneId.Fehu, MagiaRuneId.Tiwaz, MagiaRuneId.Algiz, MagiaRuneId.Thurisaz,
                MagiaRuneId.Laguz, MagiaRuneId.Ingwaz, MagiaRuneId.Dagaz, MagiaRuneId.Gebo,
                MagiaRuneId.Ehwaz, MagiaRuneId.Pertho,
            };
            foreach (var id in ids)
                if (!ControlsOf(id).Contains("1,5")) return false;
            // Scans the resolved text of every card for the three phrases, so any one phrase fails
            // the check.
            string all = AllBookText();
            return !all.Contains("prawy przycisk myszy = złam")
                && !all.Contains("prawy przycisk myszy = zgaś")
                && !all.Contains("prawy przycisk myszy = odeślij");
        }

        internal static string AllBookText()
        {
            // Appends each card's resolved one-liner, description, controls and level lines, each
            // followed by a newline. Null parts append nothing.
            var sb = new StringBuilder();
            foreach (var card in Cards)
            {
                var r = Resolved(card);
                sb.Append(r.OneLiner).Append('\n').Append(r.HowItWorks).Append('\n').Append(r.ControlsE).Append('\n');
                if (r.LevelLines != null)
                    foreach (string line in r.LevelLines)
                        sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }

        static string FormatEitrSummary(RuneCard card, int levelHint)
        {
            string summary = FormatEitrSummaryCore(card, levelHint);
            string circle = CircleVsPillar(card, levelHint);
            // Joins the two parts with a newline only when both are non-empty. Otherwise it uses
            // whichever part exists.
            string all = string.IsNullOrEmpty(circle) ? summary
                : string.IsNullOrEmpty(summary) ? circle : summary + "\n" + circle;
            // The units in the joined text follow BookCostInY.
            return MagiaYLabelRules.BookUnits(all, BookCostInY);
        }

        internal static bool BookCostInY => MagiaEnergyLabels.BookY;

        // Porównanie kręgu rzucanego z ręki z tą samą runą osadzoną w słupie runicznym.
        static string CircleVsPillar(RuneCard card, int levelHint)
        {
            try
            {
                if (card.PrefabName == null) return null;
                // A non-positive hint is treated as 1, and the level is clamped to 1–4, so 7 gives
                // 4.
                int level = Mathf.Clamp(levelHint > 0 ? levelHint : 1, 1, 4);
                MagiaRuneId id;
                // Only these prefab names have a pillar form to compare. Any other name gives
                // null.
                switch (card.PrefabName)
                {
                    case "RuneOfKenaz": id = MagiaRuneId.Kenaz; break;
                    case "RuneOfTiwaz": id = MagiaRuneId.Tiwaz; break;
                    case "RuneOfHealing": id = MagiaRuneId.Berkano; break;
                    case "RuneOfJeran": id = MagiaRuneId.Jeran; break;
                    case "RuneOfFehu": id = MagiaRuneId.Fehu; break;
                    case "RuneOfCalming": id = MagiaRuneId.Wunjo; break;
                    case "RuneOfShelter": id = MagiaRuneId.Shelter; break;
                    case "RuneOfLight": id = MagiaRuneId.Light; break;
                    case "RuneOfLaguz": id = MagiaRuneId.Laguz; break;
                    case "RuneOfIngwaz": id = MagiaRuneId.Ingwaz; break;
                    case "RuneOfDagaz": id = MagiaRuneId.Dagaz; break;
                    case "RuneOfGebo": id = MagiaRuneId.Gebo; break;
                    default: return null;
                }
                // A rune with no pillar entry, or no radius function, gives null.
                if (!PillarRune.All.TryGetValue(id, out PillarRune pillar) || pillar.MaxR == null)
                    return null;
                float pillarR = pillar.MaxR(level);
                float handR = MagiaHandLimits.HandR(id, level);
                float pillarPool = -1f;
                float handPool = -1f;
                // Gebo derives its hand pool from the pillar cap. Laguz, Ingwaz and Dagaz get a
                // pillar pool here and their hand pool below. For other runes both pools stay at
                // -1 and are left out.
                if (id == MagiaRuneId.Gebo)
                {
                    pillarPool = RuneOfGebo.RuneOfGeboPlugin.CapFor(level);
                    handPool = MagiaHandLimits.GeboHandCap(pillarPool);
                }
                else if (id == MagiaRuneId.Laguz)
                    pillarPool = RuneOfLaguz.RuneOfLaguzPlugin.PoolCap();
                else if (id == MagiaRuneId.Ingwaz)
                    pillarPool = RuneOfIngwaz.RuneOfIngwazPlugin.PoolCap();
                else if (id == MagiaRuneId.Dagaz)
                    pillarPool = RuneOfDagaz.RuneOfDagazPlugin.PoolCap();
                if (pillarPool > 0f && handPool < 0f)
                    handPool = MagiaHandLimits.HandPool(id, pillarPool);
                // Radii are rounded to whole metres, and a pool is shown only when it is positive,
                // for example "Krąg z ręki: do 12 m, 60 eitru".
                string hand = "Krąg z ręki: do " + handR.ToString("0") + " m" +
                    (handPool > 0f ? ", " + handPool.ToString("0") + " eitru" : "");
                string inPillar = "w słupie runicznym: do " + pillarR.ToString("0") + " m" +
                    (pillarPool > 0f ? ", " + pillarPool.ToString("0") + " eitru" : "");
                return hand + "  ·  " + inPillar + " (słup to najmocniejsza forma runy)";
            }
            catch (Exception e)
            {
                // On failure it returns null, so FormatEitrSummary shows only the summary.
                MagiaLog.Site("GrimuarUI.L1671", e);
                return null;
            }
        }
    }
}
