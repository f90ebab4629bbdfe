/*
 * Runs a modal in-game IMGUI panel for editing one two-socket runic pillar: choosing the socket,
 * the rune, the radius, the number of summons, guard kinds, the Gebo mode and the pillar colour.
 * The static `Open` runs the entry checks (local player, other open UIs, ward access, edit lock),
 * creates one persistent instance on first use and calls `Begin`, which saves the cursor state and
 * loads the pillar's chosen socket into the panel fields. After that, `Update` closes the panel
 * when the player dies, moves more than 8 m away, the pillar becomes invalid or
 * `MagiaPanelClose.Now` reports a close. `DrawGui` redraws everything on each IMGUI event and
 * sends changes to the pillar through its `Request*` calls. The static `Target`, `s_instance` and
 * `s_closedFrame` are shared with other code through `IsOpen`, `BlocksMenu`, `Slot` and `Preview`.
 * Slider edits to an already socketed rune are written back automatically after a 0.3 s pause.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>
    /// Panel słupa runicznego: okno na środku ekranu z wyborem pola, runy, promienia
    /// i koloru słupa. Zamyka się przyciskiem, Esc albo prawym przyciskiem myszy.
    /// </summary>
    public class MagiaPillarPanel : MonoBehaviour {
        /// <summary>
        /// Created lazily by `Open` and never destroyed. `Close` only clears `Target`, so the same
        /// component and its cached styles serve every later opening.
        /// </summary>
        static MagiaPillarPanel s_instance;
        /// <summary>`Time.frameCount` zamknięcia panelu.</summary>
        static int s_closedFrame = -10;

        // ---- stan edycji panelu w grze -------------------------------

        /// <summary>Słup, z którym trwa edycja.</summary>
        internal static MagiaPillarPiece Target { get; private set; }

        /// <summary>
        /// Both checks are needed, because after `Close` the instance still exists while `Target`
        /// is null.
        /// </summary>
        internal static bool IsOpen =>
            s_instance != null && Target != null;

        /// <summary>Czy panel jeszcze trzyma wejście: otwarty albo zamknięty
        /// w tej lub poprzedniej ramce.</summary>
        internal static bool BlocksMenu =>
            IsOpen || s_closedFrame >= Time.frameCount - 1;

        /// <summary>
        /// Index of the edited socket, 0 or 1. `Begin` and `SelectSlot` clamp it and `DrawGui`
        /// clamps it again before use.
        /// </summary>
        int _slot;

        /// <summary>
        /// Returns 0 when no panel has ever been created, so callers always get a valid socket
        /// index.
        /// </summary>
        internal static int Slot => s_instance != null ? s_instance._slot : 0;
        /// <summary>
        /// Radius shown on the slider. It reaches the pillar only through `RequestSet`, either from
        /// the apply button or from the delayed auto-commit.
        /// </summary>
        float _radius;
        /// <summary>
        /// Rune highlighted in the grid. It can differ from the rune actually socketed in `_slot`
        /// until the player presses the apply button.
        /// </summary>
        MagiaRuneId _sel = MagiaRuneId.Kenaz;
        /// <summary>
        /// `SelectSlot` overwrites it from the pillar, and the slider keeps it between 1 and 5.
        /// </summary>
        int _summons = 3;      // ile widm naraz

        /// <summary>
        /// Set only by the first `Begin` after a restore, so reopening on another pillar while the
        /// panel is open keeps the cursor state from before the first opening.
        /// </summary>
        bool _cursorSaved;
        CursorLockMode _prevLock;
        bool _prevVisible;
        // Klatka otwarcia, przekazywana do `MagiaPanelClose.Now`.
        int _openedFrame;
        /// <summary>
        /// Recomputed from the screen height on every `EnsureStyles` call and multiplied into every
        /// size in `DrawGui`.
        /// </summary>
        float _scale = 1f;
        GUIStyle _title, _name, _nameDim, _body, _muted, _btn, _box, _cell;
        GUIStyle _cardHead, _status, _statusWarn, _valueStyle, _rowHead;
        Texture2D _bg, _cellBg, _cellSel;
        /// <summary>
        /// Unscaled time of the next edit-lock renewal. `DrawGui` renews the lock at most once per
        /// second.
        /// </summary>
        float _lockAt;
        /// <summary>
        /// Counts delayed slider commits sent by `DrawGui`. The panel only increments it and never
        /// reads it.
        /// </summary>
        internal static int AutoCommits;
        // Tor suwaka, jego uchwyt i karta.
        GUIStyle _track, _thumb, _card;
        /// <summary>
        /// `_fillTex` is pure white, so whatever `GUI.color` is set just before drawing decides the
        /// fill colour.
        /// </summary>
        Texture2D _trackTex, _thumbTex, _cardTex, _fillTex, _edgeTex;
        Vector2 _leftScroll;
        Vector2 _rightScroll;
        /// <summary>
        /// Content height of the right card, measured on the last Repaint. The next frame uses it
        /// to decide whether a scrollbar is needed.
        /// </summary>
        float _rightH;
        /// <summary>
        /// Reflects whether the last measured right card fitted its view without scrolling.
        /// </summary>
        internal static bool LastRightFits = true;

        /// <summary>Grupy run w lewej kolumnie panelu.</summary>
        internal static readonly RuneRow[] Rows = {
            new RuneRow { Title = "Kręgi wokół słupa", Ids = new[] {
                MagiaRuneId.Light, MagiaRuneId.Wunjo, MagiaRuneId.Shelter, MagiaRuneId.Berkano,
                MagiaRuneId.Jeran, MagiaRuneId.Kenaz, MagiaRuneId.Fehu, MagiaRuneId.Tiwaz,
                MagiaRuneId.Laguz, MagiaRuneId.Ingwaz, MagiaRuneId.Dagaz } },
            new RuneRow { Title = "Aury i strażnicy", Ids = new[] {
                MagiaRuneId.Thurisaz, MagiaRuneId.Mannaz, MagiaRuneId.Naudiz,
                MagiaRuneId.Algiz, MagiaRuneId.Dance, MagiaRuneId.Eihwaz, MagiaRuneId.Uruz } },
            new RuneRow { Title = "Magazyn, znaki i podróż", Ids = new[] {
                MagiaRuneId.Gebo, MagiaRuneId.Raidho, MagiaRuneId.Ehwaz, MagiaRuneId.Ansuz,
                MagiaRuneId.Pertho } },
        };

        /// <summary>Czy `Rows` zawiera każdą runę z `PillarRune.Order` dokładnie raz.</summary>
        internal static bool RowsCoverOrder() {
            // Duplicates are caught first by a failing `Add`. The count check and the containment
            // loop then catch extra or missing runes. For example, 23 unique ids against a
            // 23-entry `Order` pass only if every `Order` id is among them.
            var seen = new System.Collections.Generic.HashSet<MagiaRuneId>();
            foreach (var row in Rows) foreach (var id in row.Ids)
                if (!seen.Add(id)) return false;
            // Equal counts alone could still hide swapped ids, so the loop below checks each id of
            // `Order` as well.
            if (seen.Count != PillarRune.Order.Length) return false;
            foreach (var id in PillarRune.Order) if (!seen.Contains(id)) return false;
            return true;
        }

        /// <summary>Czy kliknięcie w pasek (0..1) przełącza tryb Gebo:
        /// lewa połowa to Biorca, prawa to Dawca.</summary>
        internal static bool GeboWantsToggle(bool takerNow, float click01) =>
            (click01 < 0.5f) != takerNow;

        bool _pendAtFrom;
        /// <summary>
        /// The sentinel -1 never equals a real radius, so the first changed value always starts the
        /// delay timer.
        /// </summary>
        float _pendR = -1f;
        /// <summary>Czas, od którego zmieniony suwak zostanie zapisany na słupie.</summary>
        float _pendAt = float.MaxValue;
        /// <summary>
        /// The sentinel -1 is never a valid summon count (1..5), for the same reason as `_pendR`.
        /// </summary>
        int _pendS = -1;   // ile widm naraz czeka na zapis

        /// <summary>Przełącznik trybu Gebo: Biorca albo Dawca.</summary>
        void DrawGeboMode(MagiaPillarPiece pc, float rx, ref float ry, float rw, float lineH, float sc) {
            // `ry` is advanced by each block and passed back through `ref`, so the caller keeps
            // laying out below this switch.
            GUI.Label(new Rect(rx, ry, rw, lineH), "Tryb Gebo", _cardHead);
            ry += lineH + 4f * sc;
            bool taker = pc.GeboTaker;
            float barH = 10f * sc;
            float knobW = 26f * sc;
            // The track is inset by half a knob width on each side, so a knob centred on either
            // end still stays inside the strip.
            Rect track = new Rect(rx + knobW / 2f, ry + (knobW - barH) / 2f, rw - knobW, barH);
            GUI.DrawTexture(track, _trackTex);
            Color blueF = new Color(0.47f, 0.67f, 0.86f, 1f);
            Color prev = GUI.color;
            GUI.color = blueF;
            // Fills the left half for Biorca and the right half for Dawca, tinted with `blueF` via
            // `GUI.color`.
            GUI.DrawTexture(taker
                ? new Rect(track.x, track.y, track.width / 2f, barH)
                : new Rect(track.center.x, track.y, track.width / 2f, barH), _fillTex);
            GUI.color = prev;
            // The knob's centre sits on the left end of the track for Biorca and on the right end
            // for Dawca.
            GUI.DrawTexture(new Rect((taker ? track.x : track.xMax) - knobW / 2f, ry, knobW, knobW), _thumbTex);
            Rect strip = new Rect(rx, ry, rw, knobW);
            Event ev = Event.current;
            // The hit area is the whole strip, knob height by full width, not just the thin track.
            if (ev.type == EventType.MouseDown && ev.button == 0 && strip.Contains(ev.mousePosition)) {
                // The click becomes a 0..1 position along the track, and `Max(1f)` prevents
                // division by zero on a collapsed track. Example: a click at 30% gives 0.3, which
                // is the left half and so asks for Biorca. If the pillar is already a taker,
                // `GeboWantsToggle(true, 0.3)` is false and nothing is sent.
                float f01 = Mathf.Clamp01((ev.mousePosition.x - track.x) / Mathf.Max(1f, track.width));
                // Przełączenie wysyłane najwyżej raz na 0.6 s.
                if (GeboWantsToggle(taker, f01) && Time.unscaledTime - _geboSentAt > 0.6f) {
                    // Only a request is sent. `taker` keeps its old value until the pillar reports
                    // the change, which is why repeat clicks are throttled.
                    pc.RequestGeboToggle();
                    _geboSentAt = Time.unscaledTime;
                }
                // The click is consumed even when no toggle is sent, so controls drawn later do
                // not react to it.
                ev.Use();
            }
            ry += knobW + 4f * sc;
            // `gOn` labels the Dawca side and `gOff` the Biorca side. Whichever mode is active
            // gets the bold body style, and the other gets the muted style.
            GUIStyle gOn = new GUIStyle(taker ? _muted : _body) {
                alignment = TextAnchor.UpperRight,
                fontStyle = taker ? FontStyle.Normal : FontStyle.Bold,
            };
            GUIStyle gOff = new GUIStyle(taker ? _body : _muted) {
                fontStyle = taker ? FontStyle.Bold : FontStyle.Normal,
            };
            GUI.Label(new Rect(rx, ry, rw * 0.5f, lineH), "◀ tylko bierze (Biorca)", gOff);
            GUI.Label(new Rect(rx + rw * 0.5f, ry, rw * 0.5f, lineH), "bierze i daje (Dawca) ▶", gOn);
            ry += lineH + 4f * sc;
            ry = FlowLabel(taker
                ? "Biorca: pula słupa nikogo nie zasila. Część ciosów wroga w zasięgu wpada do puli."
                : "Dawca: zasila kręgi, amulety i gniazda Kręgu w zasięgu z puli słupu. Część ciosów wroga w zasięgu też wpada do puli.",
                _muted, rx, ry, rw);
            ry += 8f * sc;
        }

        /// <summary>Przyciski rodzajów strażników dla runy przywołującej; zmienia je
        /// tylko twórca słupa.</summary>
        void DrawGuardKinds(MagiaPillarPiece pc, int slot, bool socketed, float rx, ref float ry, float rw, float lineH, float sc) {
            // `FlowLabel` returns the bottom edge of the wrapped text, which becomes the new `ry`.
            ry = FlowLabel("Rodzaje strażników (słup losuje spośród zaznaczonych)", _body, rx, ry, rw);
            if (!socketed) {
                ry = FlowLabel("Wybierzesz po osadzeniu runy.", _muted, rx, ry, rw) + 6f * sc;
                return;
            }
            // The level of the socketed rune, not the player's unlock level, decides which guard
            // kinds are available.
            int lvl = pc.LevelAt(slot);
            int unlocked = MagiaPillarGuards.UnlockedMask(_sel, lvl);
            int wanted = pc.GuardKindsAt(slot);
            // `kinds` is what the buttons show: the requested mask combined with the unlocked mask
            // by `MagiaPillarGuards.Effective`.
            int kinds = MagiaPillarGuards.Effective(wanted, unlocked);
            Player pl = Player.m_localPlayer;
            // Editing is allowed only when a local player exists and `CanEdit` accepts that player
            // against the pillar's creator.
            bool canEdit = pl != null && MagiaPillarGuards.CanEdit(MagiaPillarGuards.Creator(pc), pl.GetPlayerID());
            float gap = 6f * sc;
            float h = 32f * sc;
            float widest = 0f;
            // Every label is measured with the check-mark prefix, so the layout does not shift
            // when a kind is toggled on or off.
            for (int i = 0; i < 5; i++)
                widest = Mathf.Max(widest, _btn.CalcSize(new GUIContent(
                    "✓ " + MagiaPillarGuards.Name(_sel, i))).x + 8f * sc);
            // Example: with rw=400, widest=120 and gap=6, five buttons give 75.2 px each and four
            // give 95.5, while three give 129.3 ≥ 120. So perRow=3, rows=(5+2)/3=2 and
            // cellW=129.3.
            int perRow = ButtonsPerRow(rw, widest, gap, 5);
            int rows = (5 + perRow - 1) / perRow;
            float cellW = (rw - gap * (perRow - 1)) / perRow;
            Color bgPrev = GUI.backgroundColor;
            bool enPrev = GUI.enabled;
            for (int i = 0; i < 5; i++) {
                // Bit i of each mask stands for guard kind i, for kinds 0..4.
                bool on = (kinds & (1 << i)) != 0;
                bool ok = (unlocked & (1 << i)) != 0;
                // Locked kinds and players other than the creator get disabled buttons, but the
                // buttons are still drawn.
                GUI.enabled = canEdit && ok;
                GUI.backgroundColor = on ? new Color(0.95f, 0.75f, 0.4f) : bgPrev;
                if (GUI.Button(new Rect(rx + (i % perRow) * (cellW + gap), ry + (i / perRow) * (h + gap), cellW, h),
                        (on ? "✓ " : "") + MagiaPillarGuards.Name(_sel, i), _btn)) {
                    // The toggle starts from the requested mask. A request is sent only when the
                    // result differs from what is currently shown.
                    int next = MagiaPillarGuards.Toggle(wanted, i, unlocked);
                    if (next != kinds) pc.RequestGuardKinds(slot, next);
                }
            }
            // The colour and enabled flag are restored so later controls are not tinted or greyed
            // out.
            GUI.backgroundColor = bgPrev;
            GUI.enabled = enPrev;
            // Advances past every button row, gaps included.
            ry += rows * (h + gap);
            ry = FlowLabel(canEdit
                ? "Co najmniej jeden zostaje zaznaczony. Nieodblokowane są wyszarzone."
                : "Rodzaje strażników zmienia tylko twórca słupa.", _muted, rx, ry, rw) + 6f * sc;
        }

        /// <summary>Tekst z podmienionymi słowami przepływu energii.</summary>
        internal static string FlowWord(string s) => MagiaPillarFlowWords.Apply(s, MagiaEnergyLabels.PourY);

        /// <summary>Koszt runy w słupie tekstem.</summary>
        internal static string CostText(PillarRune pr, int level) => FlowWord(CostTextRaw(pr, level));

        /// <summary>
        /// Checked in order: storage runes cost nothing, summoning runes show upkeep plus a fixed
        /// 20 per summon, runes with upkeep show the cost range over the radius range, and every
        /// other rune falls back to the plain circle-cost text.
        /// </summary>
        static string CostTextRaw(PillarRune pr, int level) {
            if (pr.Store) return "Koszt: nic. Magazyn bierze tylko to, co wlejesz.";
            if (pr.Summons) return "Koszt: " + pr.Upkeep.ToString("0.0") + " eitru na sekundę czuwania i "
                + 20f.ToString("0") + " eitru za każde przywołanie. "
                + "Przywołany ma siłę pełnego ładowania i żyje "
                + MagiaPillarAura.FullLife(pr.Id, level).ToString("0") + " sekund.";
            // Example: if `UpkeepFor` gives 0.12 at `MinR` and 0.48 at `MaxR`, the text reads "od
            // 0.12 do 0.48".
            if (pr.Upkeep > 0f)
                return "Koszt: od " + pr.UpkeepFor(level, pr.MinR(level)).ToString("0.00")
                    + " do " + pr.UpkeepFor(level, pr.MaxR(level)).ToString("0.00") + " eitru na sekundę, zależnie od wielkości.";
            return "Koszt: jak w zwykłym kręgu tej runy, płacony prosto z jednej puli słupu (wspólnej dla obu pól). Osadzenie i zmiana runy są darmowe.";
        }

        /// <summary>
        /// A null rune returns no icon, and callers skip drawing when the icon is null.
        /// </summary>
        internal static Texture2D Icon(PillarRune pr) => pr == null ? null : MagiaRuneDisplay.Icon(pr.Id);

        // ---- lifecycle -----------------------------------------------

        internal static void Open(MagiaPillarPiece pc) {
            // Nothing happens for a missing or invalid pillar, with no message.
            if (pc == null || !pc.Valid) return;
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            // The panel does not open over the grimoire, inventory, menu or map.
            if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            // Słup w zasięgu cudzego kamienia strażniczego się nie otwiera.
            bool okRune = true;
            // `okRune` starts true, so an exception from `CheckAccess` is only logged and the
            // panel still opens.
            try { okRune = PrivateArea.CheckAccess(pc.transform.position, 0f, flash: true, wardCheck: false); }
            catch (Exception ex) { MagiaLog.Site("MagiaPillarPanel.Open#1", ex); }
            if (!okRune) {
                pl.Message(MessageHud.MessageType.Center, "Ten słup chroni cudzy kamień strażniczy");
                return;
            }
            // Blokada edycji sprawdzana, zanim panel powstanie.
            if (!MagiaEditLock.TryEdit(pc, true)) return;
            // One GameObject carries the panel for the rest of the session, because
            // `DontDestroyOnLoad` keeps it across scene changes.
            if (s_instance == null) {
                var go = new GameObject("MagiaSlupPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_instance = go.AddComponent<MagiaPillarPanel>();
            }
            // `Begin` runs before the colour request, so even a freshly coloured pillar opens on
            // its stored socket.
            s_instance.Begin(pc);
            // Pusty słup bez koloru dostaje kolor ostatnio wybrany dla słupów.
            if (pc.FilledCount == 0 && !pc.ColorSet && MagiaRuneColor.PillarNo > 0)
                pc.RequestColor(MagiaRuneColor.PillarNo);
        }

        /// <summary>
        /// Clearing `Target` is what closes the panel: `IsOpen`, `Update` and `DrawGui` all stop on
        /// it. `s_closedFrame` keeps `BlocksMenu` true for this frame and the next, so the key that
        /// closed the panel does not also open a menu.
        /// </summary>
        internal static void Close() {
            // A second `Close` does nothing, so the cursor is never restored twice.
            if (s_instance == null || Target == null) return;
            Target = null;
            s_closedFrame = Time.frameCount;
            s_instance.RestoreCursor();
        }

        /// <summary>Otwiera panel na polu ostatnio wybranym na tym słupie.</summary>
        void Begin(MagiaPillarPiece pc) {
            // `Target` is set before `SelectSlot`, so `IsOpen` is already true while the fields
            // are filled.
            Target = pc;
            _openedFrame = Time.frameCount;
            // `pc.Selected` is clamped to 0..1, so an out-of-range stored value still opens a real
            // socket.
            SelectSlot(pc, Mathf.Clamp(pc.Selected, 0, 1));
            if (!_cursorSaved) {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            // Called again every frame by `Update`, so the cursor stays free while the panel is
            // open.
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// Writes the socket back to `pc.Selected`, so the next `Begin` on this pillar reopens the
        /// same socket.
        /// </summary>
        void SelectSlot(MagiaPillarPiece pc, int slot) {
            _slot = slot;
            pc.Selected = slot;
            int placed = pc.RuneAt(slot);
            int other = pc.RuneAt(PillarSockets.Other(slot));
            // A socketable rune already in the socket is selected. Otherwise the first unlocked
            // rune is chosen, skipping the rune in the other socket.
            _sel = placed >= 0 && PillarRune.Socketable((MagiaRuneId)placed) ? (MagiaRuneId)placed : FirstUnlocked(other);
            // The summon count always comes from the pillar, so unsaved slider edits from another
            // socket are dropped.
            _summons = pc.MaxSummonsAt(slot);
            PillarRune pr = PillarRune.All[_sel];
            // Nowy słup (promień 0) startuje od `DefaultRadius`.
            _radius = pc.RadiusAt(slot) > 0f
                ? pr.ClampRadius(MagiaPillarLimit.Effective(Mathf.Max(1, LevelFor(_sel))), pc.RadiusAt(slot))
                : DefaultRadius(pr);
            // Zmiana pola porzuca oczekujący zapis suwaka.
            _pendAt = float.MaxValue;
        }

        /// <summary>
        /// The flag is cleared before restoring, so a later `Close` cannot restore stale values. If
        /// `ZCursor` throws, Unity's `Cursor` is set directly instead.
        /// </summary>
        void RestoreCursor() {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try {
                ZCursor.LockState = _prevLock;
                if (_prevVisible) ZCursor.Show(); else ZCursor.Hide();
            } catch (Exception ex) { MagiaLog.Site("MagiaPillarPanel.L100", ex); Cursor.lockState = _prevLock; Cursor.visible = _prevVisible; }
        }

        // ---- karty ---------------------------------------------------

        static MagiaRuneId FirstUnlocked(int except = -1) {
            // Walks `PillarRune.Order` and returns the first rune with level ≥ 1 that is not
            // `except`.
            foreach (var id in PillarRune.Order)
                if (LevelFor(id) >= 1 && (int)id != except) return id;
            // When nothing qualifies, `Order[0]` is returned even if it is locked or equals
            // `except`. The grid then shows it greyed and the apply button stays disabled.
            return PillarRune.Order[0];
        }

        /// <summary>
        /// An exception from the book state counts as level 0. Test mode forces 4, and the result
        /// is always clamped to 0..4.
        /// </summary>
        internal static int LevelFor(MagiaRuneId id) {
            int lvl = 0;
            try { lvl = MagiaBookState.GetUnlock(id); } catch (Exception ex) { MagiaLog.Site("MagiaPillarPanel.LevelFor#1", ex); }
            // W trybie testowym wszystkie runy mają najwyższy poziom.
            if (MagiaBookItem.IsTestMode) lvl = 4;
            return Mathf.Clamp(lvl, 0, 4);
        }

        /// <summary>Domyślny promień: startowy promień odblokowanego poziomu runy.</summary>
        static float DefaultRadius(PillarRune pr) =>
            pr.StartRadius(MagiaPillarLimit.Effective(Mathf.Max(1, LevelFor(pr.Id))));

        // ---- logika co klatkę ----------------------------------------

        void Update() {
            // While the panel is closed, each frame does nothing.
            if (Target == null) return;
            Player pl = Player.m_localPlayer;
            // Walking more than 8 m from the pillar, dying or losing the pillar closes the panel,
            // restoring the cursor through `Close`.
            if (pl == null || pl.IsDead() || !Target.Valid ||
                Vector3.Distance(pl.transform.position, Target.transform.position) > 8f) {
                Close(); return;
            }
            // The opening frame is passed in, so `MagiaPanelClose.Now` can tell the input that
            // opened the panel from a request to close it.
            if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
            // Re-freeing the cursor every frame undoes anything else that locks it while the panel
            // is open.
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>Runa i promień wybrane w otwartym panelu.</summary>
        internal static bool Preview(out PillarRune pr, out float radius) {
            // The outputs are reset first, so callers get null and 0 when the panel is closed.
            pr = null; radius = 0f;
            if (!IsOpen) return false;
            // Returns the highlighted rune and slider radius, not the pillar's saved values, so
            // the ground preview follows unsaved edits.
            pr = PillarRune.All[s_instance._sel];
            radius = s_instance._radius;
            return true;
        }

        // ---- GUI -----------------------------------------------------

        void Awake() => MagiaGuiGate.Attach(gameObject, "Pillar",
            () => Target != null, DrawGui);

        /// <summary>
        /// Runs for every IMGUI event through the gate attached in `Awake`, so the layout code runs
        /// several times per frame. Controls return clicks only on their input events.
        /// </summary>
        void DrawGui() {
            if (Target == null) return;
            // Leaving gameplay closes the panel instead of drawing it.
            if (!MagiaHudGate.InGame) { Close(); return; }
            // The lock is renewed only on Layout and at most once per second. If the renewal
            // fails, the panel closes on that same event.
            if (Event.current.type == EventType.Layout && Time.unscaledTime >= _lockAt) {
                _lockAt = Time.unscaledTime + 1f;
                if (!MagiaEditLock.TryEdit(Target, true)) { Close(); return; }
            }
            EnsureStyles();
            // `P` switches between two layouts throughout the method: the design layout
            // (scrollable grid, energy bar) and the compact one.
            bool P = MagiaStructureDesign.On;
            float s = _scale;
            float pad = 22f * s;
            float gap = 12f * s;
            float boxW = Screen.width * 0.9f, boxH = Screen.height * 0.9f;
            float bx = (Screen.width - boxW) / 2f, by = (Screen.height - boxH) / 2f;
            // Starts at 90% of the screen, centred. `FitAboveHud2` can then move `by` and shrink
            // `boxH` through `ref`.
            MagiaHud2PanelRules.FitAboveHud2(Screen.width, Screen.height, 0f, ref by, ref boxH);
            Rect box = new Rect(bx, by, boxW, boxH);
            GUI.Box(box, GUIContent.none, _box);
            // Only the design layout draws the bronze border around the whole panel.
            if (P) Frame(box, Mathf.Max(1f, s), _edgeTex);

            MagiaPillarPiece pc = Target;
            // Clamped again, so drawing never reads a socket outside 0..1.
            int slot = Mathf.Clamp(_slot, 0, 1);
            int placedR = pc.RuneAt(slot);
            int otherR = pc.RuneAt(PillarSockets.Other(slot));
            // `placed` is null both for an empty socket (negative id) and for an id missing from
            // `PillarRune.All`.
            PillarRune placed = placedR >= 0 && PillarRune.All.TryGetValue((MagiaRuneId)placedR, out var pRune) ? pRune : null;
            float x0 = box.x + pad;
            float W_ = box.width - 2f * pad;
            float y = box.y + pad * 0.8f;
            // --- nagłówek -------------------------------------------
            float hh = _title.CalcHeight(new GUIContent("Słup runiczny"), W_);
            GUI.Label(new Rect(x0, y, W_ * 0.4f, hh), "Słup runiczny", _title);
            string runeName = placed != null ? MagiaBookAccess.DisplayName(placed.Id) : "bez runy";
            // A storage rune shows its own zone store and capacity. Any other rune shows the
            // shared pool, capped at `pc.Cap()`.
            float energy = placed != null && placed.Store ? pc.StoredInZone(slot) : Mathf.Min(pc.Cap(), pc.Energy());
            float cap = placed != null && placed.Store ? placed.Cap(pc.LevelAt(slot)) : pc.Cap();
            // The design layout always shows the shared pool, whatever rune is socketed.
            if (P) {
                energy = Mathf.Min(pc.Cap(), pc.Energy());
                cap = pc.Cap();
            }
            // Storage runes never show as suspended.
            bool suspended = placed != null && !placed.Store && pc.SuspendedAt(slot);
            if (P) {
                // "2" is the number of sockets on a pillar.
                string state = suspended ? "Zawieszona · brak energii" : pc.FilledCount + " / " + 2 + " pól osadzonych";
                GUI.Label(new Rect(x0 + W_ * 0.4f, y, W_ * 0.6f, hh), state, suspended ? _statusWarn : _status);
                y += hh + 10f * s;
                string unit = MagiaStructureDesign.Unit;
                GUI.Label(new Rect(x0, y, W_ * 0.55f, 30f * s), "Wspólny zapas słupa", _body);
                GUI.Label(new Rect(x0 + W_ * 0.55f, y, W_ * 0.45f, 30f * s),
                    Mathf.FloorToInt(energy) + " / " + Mathf.FloorToInt(cap) + " " + unit, _valueStyle);
                y += 32f * s;
                // `MagiaStructureLayout.Ratio` turns the values into the bar's fill fraction.
                MagiaStructureDesign.Bar(new Rect(x0, y, W_, 8f * s), MagiaStructureLayout.Ratio(energy, cap), _trackTex, _fillTex, MagiaStructureDesign.Gold);
                y += 22f * s;
            } else {
                // The compact layout puts socket, rune, pool and suspension on one header line.
                GUI.Label(new Rect(x0 + W_ * 0.4f, y, W_ * 0.6f, hh),
                    PillarSockets.NameCap(slot) + ": " + runeName + "     "
                    + MagiaYLabelRules.PoolHead(MagiaStructureDesign.Unit == "Y") + " " + Mathf.FloorToInt(energy) + " / " + Mathf.FloorToInt(cap)
                    + (suspended ? "     zawieszona – brak mocy" : ""),
                    suspended ? _statusWarn : _status);
                y += hh + 2f * s;
            }

            // --- wybór pola (górne po lewej, dolne po prawej) -------
            float cellH = 40f * s;
            // Two equal cells, top socket on the left and bottom socket on the right, with one gap
            // between them.
            float cellW = (W_ - gap) / 2f;
            for (int cell = 0; cell < 2; cell++) {
                PillarRune pr = pc.RuneInfoAt(cell);
                // Gebo shows its mode. Other runes show "(zawieszona)" when their socket is
                // suspended.
                string label = PillarSockets.NameCap(cell) + ": " + (pr != null ? MagiaBookAccess.DisplayName(pr.Id) : "puste")
                    + (pr != null && pr.Id == MagiaRuneId.Gebo ? pc.GeboTaker ? " (Biorca)" : " (Dawca)" : "")
                    + (pr != null && pr.Id != MagiaRuneId.Gebo && pc.SuspendedAt(cell) ? " (zawieszona)" : "");
                Rect cellRect = new Rect(x0 + cell * (cellW + gap), y, cellW, cellH);
                if (cell == slot) GUI.DrawTexture(cellRect, _cellSel);
                // Clicking the other socket switches to it and ends this draw pass, because the
                // rest of the layout depends on the socket just changed.
                if (GUI.Button(cellRect,
                                (cell == slot ? "▶ " : "") + label, _btn) && cell != slot) { SelectSlot(pc, cell); return; }
                if (P && cell == slot) Frame(cellRect, Mathf.Max(1f, 2f * s), _edgeTex);
            }
            y += cellH + 6f * s;
            // Kolor słupa: rząd kółek do wyboru.
            float colH = 30f * s;
            float colDotV = 8f * s;
            float colX = x0;
            if (P) {
                GUI.Label(new Rect(x0, y, 130f * s, colH), "Kolor słupa", _muted);
                colX = x0 + 140f * s;
            }
            // 0 is shown when the pillar has no colour of its own.
            int chosen = pc.ColorSet ? pc.ColorNo : 0;
            int pick = MagiaRuneColorRow.Draw(colX, y, colH, colDotV, chosen);
            // A negative `pick` means nothing was clicked. A new pick is requested on the pillar
            // and saved as the colour `Open` gives to empty, uncoloured pillars.
            if (pick >= 0 && pick != chosen) {
                pc.RequestColor(pick);
                MagiaRuneColor.SetPillar(pick);
            }
            y += colH + 8f * s;
            // A negative value means the two runes form no bind-rune.
            int paired = pc.PairBindrune;
            // The help text depends on Gebo, double-pillar state and bind-rune, and is passed
            // through `FlowWord` for the chosen energy words.
            string help = FlowWord(
                "Przytrzymaj E na słupie, aby dolać eitr. Oba pola biorą eitr ze wspólnego zapasu słupu (najwyżej "
                + Mathf.FloorToInt(pc.Cap())
                + " eitru"
                + (pc.GeboSlot() >= 0 ? " z Gebo" : "")
                + ")."
                + (pc.IsLevel2 ? " Dwie runy: słup podwójny." : " Druga runa w drugim polu daje słup podwójny.")
                + (paired >= 0 ? " Wiązana runa: " + MagiaBindrune.Name(paired) + " (" + MagiaBindrune.Pair(paired) + "), na razie obie runy działają osobno." : ""));
            // The design layout replaces the help with a shorter text about autosave.
            if (P) help = MagiaStructureDesign.EnergyText(FlowWord(
                "Przytrzymaj E na słupie, aby dolać eitr. "
                + "Wspólny zapas obu pól: " + Mathf.FloorToInt(pc.Cap()) + " eitru. "
                + "Zmiana wielkości zapisuje się automatycznie."
                + (paired >= 0 ? " Wiązana runa: " + MagiaBindrune.Name(paired) + "." : "")));
            float listH = 50f * s;
            float helpH = _muted.CalcHeight(new GUIContent(help), W_);
            // The body ends above the help text and the button row, both counted up from the panel
            // bottom. Example: yMax=1000, pad=22, listH=50, gap=12, helpH=40 gives bodyTop=876.
            float bodyTop = box.yMax - pad - listH - gap - helpH;
            // Linia pod paskiem stanu.
            GUI.DrawTexture(new Rect(x0, y, W_, Mathf.Max(1f, 2f * s)), _edgeTex);
            y += gap;
            // The rune list gets 55% of the width in the design layout and 60% in the compact one,
            // and the right card takes the rest.
            float listW = Mathf.Round((W_ - gap) * (P ? 0.55f : 0.6f));
            float prW = W_ - gap - listW;
            float cellGap = 8f * s;
            int maxCols = 0;
            // `maxCols` is the longest group, and only the compact layout uses it.
            foreach (var rr in Rows) maxCols = Mathf.Max(maxCols, rr.Ids.Length);
            // Lewa kolumna: siatka run pogrupowana w wiersze `Rows`.
            if (P) {
                // The viewport is at least 40*s tall even when the space left is smaller.
                Rect leftView = new Rect(x0, y, listW, Mathf.Max(40f * s, bodyTop - y - gap));
                float scrollW = leftView.width - 18f * s;   // pasek przewijania
                // The column count comes from a minimum cell width of 108*s.
                int cols = MagiaStructureLayout.Columns(scrollW, 108f * s, cellGap);
                float cellWd = (scrollW - (cols - 1) * cellGap) / cols;
                float cellWp = 48f * s;
                float cellHp = 94f * s;
                float titleHp = 34f * s;
                float contentH = 44f * s;
                // The content height adds up exactly what the loop below adds per group, so the
                // scroll range matches what is drawn.
                foreach (var row in Rows) contentH += titleHp + MagiaStructureLayout.Rows(row.Ids.Length, cols) * (cellHp + cellGap) + gap;
                _leftScroll = GUI.BeginScrollView(leftView, _leftScroll, new Rect(0f, 0f, scrollW, contentH));
                float cx = 0f;
                float cy = 0f;
                foreach (var row in Rows) {
                    GUI.Label(new Rect(cx, cy, scrollW, titleHp), row.Title, _rowHead);
                    cy += titleHp;
                    for (int i = 0; i < row.Ids.Length; i++) {
                        MagiaRuneId id = row.Ids[i];
                        // Ids without a `PillarRune` entry leave a gap in the grid instead of a
                        // cell.
                        if (!PillarRune.All.TryGetValue(id, out PillarRune pr)) continue;
                        int lvl = LevelFor(id);
                        // Cells wrap into rows of `cols` within each group.
                        Rect cell = new Rect(cx + (i % cols) * (cellWd + cellGap), cy + (i / cols) * (cellHp + cellGap), cellWd, cellHp);
                        GUI.DrawTexture(cell, id == _sel ? _cellSel : _cellBg);
                        if (id == _sel) Frame(cell, 2f * s, _thumbTex);
                        // An invisible button covers the cell. Choosing a new rune clamps the
                        // pillar's saved radius into that rune's range, or uses its default radius
                        // when the socket has no radius yet, and scrolls the card back to the top.
                        if (GUI.Button(cell, GUIContent.none, _cell) && _sel != id) {
                            _sel = id;
                            _radius = pc.RadiusAt(slot) > 0f ? pr.ClampRadius(MagiaPillarLimit.Effective(Mathf.Max(1, lvl)), pc.RadiusAt(slot)) : DefaultRadius(pr);
                            _rightScroll = Vector2.zero;
                        }
                        Texture2D icon = Icon(pr);
                        Rect iconRect = new Rect(cell.x + (cell.width - cellWp) / 2f, cell.y + 6f * s, cellWp, cellWp);
                        if (icon != null) {
                            Color c = GUI.color;
                            // Locked runes and the rune in the other socket are drawn greyed.
                            if (lvl < 1 || otherR == (int)id) GUI.color = new Color(0.4f, 0.4f, 0.4f, 0.8f);
                            GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
                            GUI.color = c;
                        }
                        // ● marks the rune socketed here and ○ the rune in the other socket.
                        string label = MagiaBookAccess.DisplayName(id) + (placedR == (int)id ? " ●" : otherR == (int)id ? " ○" : "");
                        GUI.Label(new Rect(cell.x, iconRect.yMax + 3f * s, cell.width, _name.fontSize * 1.5f), label, lvl >= 1 && otherR != (int)id ? _name : _nameDim);
                    }
                    cy += MagiaStructureLayout.Rows(row.Ids.Length, cols) * (cellHp + cellGap) + gap;
                }
                GUI.Label(new Rect(cx, cy, scrollW, 40f * s), "● w tym polu   ○ w drugim polu", _muted);
                GUI.EndScrollView();
            } else {
                // In the compact layout each group is a single unwrapped row, so the cell width
                // comes from the longest group. Example: listW=600, gap=8 and 11 columns give
                // floor((600-80)/11)=47.
                float gridCell = Mathf.Floor((listW - (maxCols - 1) * cellGap) / maxCols);
                float titleH = _rowHead.fontSize * 1.5f;
                float freeH = bodyTop - y - Rows.Length * (titleH + gap) - _muted.fontSize * 1.6f;
                // The icon is limited both by cell width and by the height share of each group,
                // then clamped to 28..64 scaled pixels.
                float iconSz = Mathf.Clamp(Mathf.Min(gridCell - 16f * s, freeH / Rows.Length - _name.fontSize * 1.6f - 12f * s), 28f * s, 64f * s);
                float cellH2 = iconSz + _name.fontSize * 1.6f + 12f * s;
                float cy = y;
                foreach (var row in Rows) {
                    GUI.Label(new Rect(x0, cy, listW, titleH), row.Title, _rowHead);
                    cy += titleH;
                    for (int i = 0; i < row.Ids.Length; i++) {
                        MagiaRuneId id = row.Ids[i];
                        if (!PillarRune.All.TryGetValue(id, out PillarRune pr)) continue;
                        int lvl = LevelFor(id);
                        // Cells are placed only horizontally, with `i` as the column.
                        Rect cell = new Rect(x0 + i * (gridCell + cellGap), cy, gridCell, cellH2);
                        GUI.DrawTexture(cell, id == _sel ? _cellSel : _cellBg);
                        if (id == _sel) Frame(cell, 2f * s, _thumbTex);
                        if (GUI.Button(cell, GUIContent.none, _cell) && _sel != id) { _sel = id; _radius = pc.RadiusAt(slot) > 0f ? pr.ClampRadius(MagiaPillarLimit.Effective(Mathf.Max(1, lvl)), pc.RadiusAt(slot)) : DefaultRadius(pr); _rightScroll = Vector2.zero; }
                        Texture2D icon = Icon(pr);
                        Rect iconRect = new Rect(cell.x + (cell.width - iconSz) / 2f, cell.y + 6f * s, iconSz, iconSz);
                        if (icon != null) {
                            Color c = GUI.color;
                            if (lvl < 1 || otherR == (int)id) GUI.color = new Color(0.4f, 0.4f, 0.4f, 0.8f);
                            GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
                            GUI.color = c;
                        }
                        string label = MagiaBookAccess.DisplayName(id) + (placedR == (int)id ? " ●" : otherR == (int)id ? " ○" : "");
                        GUI.Label(new Rect(cell.x, iconRect.yMax + 3f * s, cell.width, _name.fontSize * 1.5f), label, lvl >= 1 && otherR != (int)id ? _name : _nameDim);
                    }
                    // Every group takes exactly one cell height plus a gap.
                    cy += cellH2 + gap;
                }
                GUI.Label(new Rect(x0, cy, listW, _muted.fontSize * 1.6f), "● osadzona w tym polu    ○ w drugim polu    wyszarzona = jeszcze nie odblokowana", _muted);
            }
            // --- prawa karta: zaznaczona runa -----------------------
            Rect rightBox = new Rect(x0 + listW + gap, y, prW, bodyTop - y - gap);
            // The card background comes first, then its frame, then the scrolled content.
            GUI.Box(rightBox, GUIContent.none, _card);
            Frame(rightBox, Mathf.Max(1f, 1.5f * s), _edgeTex);
            float rp = 16f * s;
            PillarRune pr2 = PillarRune.All[_sel];
            int lvl2 = LevelFor(_sel);
            // `eff2` is the level after `MagiaPillarLimit.Effective`, and the slider range and
            // cost are based on it.
            int eff2 = MagiaPillarLimit.Effective(Mathf.Max(1, lvl2));
            // `maxR` is never below `minR`, so the slider range is never inverted.
            float minR = pr2.MinR(eff2); float maxR = Mathf.Max(minR, pr2.MaxR(eff2));
            // Niski sufit słupa przycina górną granicę suwaka, wysoki ją rozszerza.
            float ceilR = Target != null ? Target.CeilMax : 25f;
            // Example: a ceiling of 18 limits the range to max(minR, 18) whatever the rune's
            // maximum. A ceiling of 30 raises the maximum to at least 30. Without a target the
            // value is 25, which leaves `maxR` unchanged.
            maxR = ceilR < 25f ? Mathf.Max(minR, ceilR) : Mathf.Max(maxR, ceilR);
            // An unset radius of 0 or less starts at `minR`, and every value is kept within the
            // current range.
            _radius = Mathf.Clamp(_radius <= 0f ? minR : _radius, minR, maxR);
            Rect rView = new Rect(rightBox.x + rp * 0.5f, rightBox.y + rp * 0.5f, rightBox.width - rp, rightBox.height - rp);
            // Decided from the previous frame's measured height. The 1 px tolerance stops the
            // scrollbar from flickering at the edge.
            bool needsScroll = _rightH > rView.height + 1f;
            float srW = needsScroll ? 14f * s : 0f;
            // The content is at least as tall as the view, and the scrollbar style is set to none
            // when it is not needed.
            _rightScroll = GUI.BeginScrollView(rView, _rightScroll,
                new Rect(0f, 0f, rView.width - srW, Mathf.Max(_rightH, rView.height)),
                false, false, GUIStyle.none, needsScroll ? GUI.skin.verticalScrollbar : GUIStyle.none);
            float rx = rp * 0.5f;
            float rw = rView.width - srW - rp;
            float y2 = rp * 0.5f;
            float lineH = _body.fontSize * 1.5f;
            float previewSz = 64f * s;
            Texture2D selIcon = Icon(pr2);
            if (selIcon != null) GUI.DrawTexture(new Rect(rx, y2, previewSz, previewSz), selIcon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(rx + previewSz + 14f * s, y2, rw - previewSz - 14f * s, _cardHead.fontSize * 1.5f), MagiaBookAccess.DisplayName(_sel), _cardHead);
            GUI.Label(new Rect(rx + previewSz + 14f * s, y2 + _cardHead.fontSize * 1.5f, rw - previewSz - 14f * s, lineH),
                lvl2 >= 1 ? "pełna moc słupa" : "nieodblokowana", _muted);
            y2 += Mathf.Max(previewSz, _cardHead.fontSize * 1.5f + lineH) + 10f * s;
            y2 = FlowLabel(MagiaStructureDesign.EnergyText(pr2.Desc), _body, rx, y2, rw) + 6f * s;
            // The Gebo mode switch appears only while Gebo is both socketed and selected.
            if (placed != null && placed.Id == MagiaRuneId.Gebo && _sel == MagiaRuneId.Gebo)
                DrawGeboMode(pc, rx, ref y2, rw, lineH, s);
            // The cost uses the effective level, the same level as the slider range.
            y2 = FlowLabel(MagiaStructureDesign.EnergyText(CostText(pr2, eff2)), _muted, rx, y2, rw) + 8f * s;
            GUI.Label(new Rect(rx, y2, rw * 0.6f, lineH), P ? "Promień obu pól" : "Wielkość słupa (oba pola)", _body);
            GUI.Label(new Rect(rx + rw * 0.4f, y2, rw * 0.6f, lineH),
                _radius.ToString("0.0") + " metra", _valueStyle);
            y2 += lineH;
            // Dragging the slider changes only the panel field. The pillar is updated by the
            // commit below or by the apply button.
            _radius = Slider(new Rect(rx, y2, rw, 30f * s), _radius, minR, maxR, pr2.Color);
            y2 += 30f * s;
            GUI.Label(new Rect(rx, y2, rw * 0.5f, lineH), "od " + minR.ToString("0.#") + " metra", _muted);
            var hi = new GUIStyle(_muted) { alignment = TextAnchor.UpperRight };
            GUI.Label(new Rect(rx + rw * 0.5f, y2, rw * 0.5f, lineH), "do " + maxR.ToString("0.#") + " metra", hi);
            y2 += lineH + 6f * s;
            if (pr2.Summons) {
                GUI.Label(new Rect(rx, y2, rw * 0.7f, lineH), "Najwięcej przywołanych naraz", _body);
                GUI.Label(new Rect(rx + rw * 0.7f, y2, rw * 0.3f, lineH), _summons.ToString(), _valueStyle);
                y2 += lineH;
                // The float slider is rounded back to a whole number of summons from 1 to 5.
                _summons = Mathf.RoundToInt(Slider(new Rect(rx, y2, rw, 30f * s),
                    _summons, 1f, 5f, pr2.Color));
                y2 += 30f * s + 6f * s;
                // Guard kinds can be edited only when the selected rune is the one in this socket.
                DrawGuardKinds(pc, slot, placed != null && placed.Id == _sel, rx, ref y2, rw, lineH, s);
            }
            // The upkeep line shows the cost at the current slider radius, so it follows the drag.
            y2 = FlowLabel(MagiaStructureDesign.EnergyText(FlowWord(pr2.Upkeep > 0f
                ? "Przy tej wielkości słup płaci " + pr2.UpkeepFor(eff2, _radius).ToString("0.00") + " eitru na sekundę."
                : pr2.Store ? "Magazyn nic nie kosztuje." : "Koszt jak w zwykłym kręgu tej runy.")), _body, rx, y2, rw) + 4f * s;
            // A rune already in the other socket cannot be applied here either, see the button
            // state below.
            bool alreadyOther = otherR == (int)_sel;
            if (lvl2 < 1) y2 = FlowLabel("Tej runy nie masz jeszcze odblokowanej w Księdze Run.", _statusWarn, rx, y2, rw) + 4f * s;
            else if (alreadyOther) y2 = FlowLabel("Ta runa stoi już w drugim polu. Wybierz inną.", _statusWarn, rx, y2, rw) + 4f * s;
            y2 = FlowLabel("Granica kręgu świeci na ziemi.", _muted, rx, y2, rw);
            GUI.EndScrollView();
            // The height is measured only on Repaint, when the whole layout has really been drawn,
            // and the next frame reads it.
            if (Event.current.type == EventType.Repaint) _rightH = y2 + rp * 0.5f;
            LastRightFits = _rightH <= rView.height + 1f;
            // Zmieniony promień lub liczba przywołanych zapisuje się sama, gdy suwak
            // stoi 0.3 s i nikt go nie trzyma.
            if (placed != null && placed.Id == _sel && lvl2 >= 1) {
                // A change counts when the radius differs from the saved one by more than 0.05 m,
                // or when a summoning rune's count differs.
                bool increased = Mathf.Abs(pc.RadiusAt(slot) - _radius) > 0.05f ||
                    (pr2.Summons && pc.MaxSummonsAt(slot) != _summons);
                if (increased) {
                    // Each new value restarts a 0.3 s timer. Example: dragging to 6.2 at t=10 sets
                    // `_pendAt`=10.3. If the value is unchanged at 10.3 or later and no control is
                    // held (hotControl 0), it is committed.
                    if (Mathf.Abs(_radius - _pendR) > 0.001f || _summons != _pendS) {
                        _pendR = _radius; _pendS = _summons; _pendAt = Time.unscaledTime + 0.3f;
                    } else if (Time.unscaledTime >= _pendAt &&
                        (Event.current.type != EventType.Used || GUIUtility.hotControl == 0) &&
                        GUIUtility.hotControl == 0) {
                        // The timer is set back to `MaxValue` after sending, so the same value is
                        // not sent again while the pillar catches up.
                        pc.RequestSet(slot, _sel, lvl2, _radius, _summons);
                        _pendAt = float.MaxValue;
                        AutoCommits++;
                    }
                }
            }
            // --- dolna listwa: "Osadź" + "Zdejmij runę" + "Zamknij" --
            GUI.Label(new Rect(x0, box.yMax - pad - listH - gap - helpH, W_, helpH), help, _muted);
            // The button row sits on the inner padding line at the panel bottom.
            float bby = box.yMax - pad - listH;
            // Three equal buttons with two gaps between them.
            float btnW = (W_ - 2f * gap) / 3f;
            // Applying needs an unlocked rune that is not already in the other socket.
            GUI.enabled = lvl2 >= 1 && !alreadyOther;
            if (GUI.Button(new Rect(x0, bby, btnW, listH),
                            placed == null ? "Osadź" : placed.Id == _sel ? "Zastosuj" : "Zmień", _btn)) {
                Player pl = Player.m_localPlayer;
                // The same call places, changes or updates a rune. The button text only reflects
                // which case it is.
                pc.RequestSet(slot, _sel, lvl2, _radius, _summons);
                // A failed sound is only logged and does not stop the message below.
                try { MagiaSoftTone.Play(MagiaSoftTone.Voice.Gebo, pc.transform.position + Vector3.up, true, 0.6f); }
                catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPillarPanel.OnGUI#1", ex); }
                if (pl != null) pl.Message(MessageHud.MessageType.Center,
                    placed != null && placed.Id == _sel
                        ? "Słup runiczny: zmieniono ustawienia " + MagiaBookAccess.DisplayName(_sel)
                        : "Runa " + MagiaBookAccess.DisplayName(_sel) + " osadzona w polu " + (slot == 0 ? "górnym" : "dolnym"));
            }
            // Removal is possible only when something is socketed in this socket.
            GUI.enabled = placed != null;
            if (GUI.Button(new Rect(x0 + btnW + gap, bby, btnW, listH), P ? "Zdejmij runę" : "Zdejmij runę z tego pola", _btn))
                pc.TakeOut(Player.m_localPlayer, slot);
            // Reset here so the close button and later GUI drawing are never greyed out.
            GUI.enabled = true;
            // Closing by button follows the same path as Esc or moving away.
            if (GUI.Button(new Rect(x0 + 2f * (btnW + gap), bby, btnW, listH),
                            P ? "Zamknij · Esc" : "Zamknij (Esc / prawy przycisk)", _btn)) Close();
        }

        /// <summary>
        /// The scale and all font sizes are updated on every call. Textures are created once, and
        /// styles are built only after `GUI.skin` exists.
        /// </summary>
        void EnsureStyles() {
            _scale = MagiaStructureDesign.On ? MagiaStructureLayout.Scale(Screen.height) : MagiaUiScaleRules.Panel(Screen.height);
            float scale = _scale;
            // Example: with scale 1.5, `Sz(20)` gives 30 and `Sz(18)` gives 27.
            int Sz(float b) => Mathf.RoundToInt(b * scale);
            // Textures take the design or default colours of the first call only and keep them
            // while the panel lives.
            if (_bg == null) {
                _bg = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Background : new Color(0.125f, 0.133f, 0.15f, 0.97f));
                _cellBg = Solid(new Color(1f, 1f, 1f, 0.05f));
                _cellSel = Solid(new Color(0.84f, 0.77f, 0.59f, 0.22f));
                _trackTex = Solid(new Color(0.094f, 0.098f, 0.11f, 1f));
                _thumbTex = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Gold : new Color(0.89f, 0.89f, 0.87f, 1f));
                _cardTex = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Card : new Color(0.157f, 0.165f, 0.184f, 1f));
                _edgeTex = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Bronze : new Color(0.31f, 0.32f, 0.345f, 1f));
                _fillTex = Solid(Color.white);   // kolor podany per rysowanie
            }
            // Style powstają dopiero, gdy `GUI.skin` jest dostępny; styl "StyleNotFound"
            // buduje się od nowa.
            if (_title == null || (_title != null && _title.name == "StyleNotFound")) {
                // An early return leaves `_title` null, so the next call tries again and the
                // sizing below is skipped.
                if (GUI.skin == null || GUI.skin.label == null || GUI.skin.box == null || GUI.skin.button == null) return;
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _card = new GUIStyle(GUI.skin.box) { normal = { background = _cardTex } };
                _title = new GUIStyle(GUI.skin.label) {
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _cardHead = new GUIStyle(_title) {
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _rowHead = new GUIStyle(_title) {
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _status = new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.MiddleRight,
                    richText = true,
                    normal = { textColor = new Color(0.89f, 0.89f, 0.87f) },
                };
                _statusWarn = new GUIStyle(_status) {
                    normal = { textColor = new Color(1f, 0.55f, 0.5f) },
                };
                _name = new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.UpperCenter, wordWrap = false,
                    normal = { textColor = new Color(0.89f, 0.89f, 0.87f) },
                };
                _nameDim = new GUIStyle(_name) { normal = { textColor = new Color(0.5f, 0.5f, 0.5f) } };
                _body = new GUIStyle(GUI.skin.label) {
                    wordWrap = true, richText = true,
                    normal = { textColor = new Color(0.89f, 0.89f, 0.87f) },
                };
                _muted = new GUIStyle(_body) { normal = { textColor = new Color(0.63f, 0.64f, 0.65f) } };
                _valueStyle = new GUIStyle(_body) {
                    fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false,
                    normal = { textColor = new Color(0.81f, 0.72f, 0.55f) },
                };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _cell = new GUIStyle(GUI.skin.button) {
                    normal = { background = _cellBg },
                    hover = { background = _cellSel }, active = { background = _cellSel },
                };
                // Tor i uchwyt suwaka bez ramki.
                _track = new GUIStyle(GUI.skin.horizontalSlider) { normal = { background = _trackTex }, border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
                _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb) { normal = { background = _thumbTex }, hover = { background = _thumbTex }, active = { background = _thumbTex }, border = new RectOffset(0, 0, 0, 0) };
            }
            // Covers the case where the skin was not ready and no styles exist yet.
            if (_title == null) return;
            // The design layout restyles the shared button with card and highlight textures on
            // every call.
            if (MagiaStructureDesign.On) MagiaStructureDesign.Button(_btn, _cardTex, _cellSel);
            _title.fontSize = Sz(36);
            _rowHead.fontSize = Sz(20);
            _cardHead.fontSize = Sz(24);
            _status.fontSize = Sz(20);
            _statusWarn.fontSize = Sz(20);
            _name.fontSize = Sz(18);
            _nameDim.fontSize = Sz(18);
            _body.fontSize = Sz(20);
            _muted.fontSize = Sz(18);
            _valueStyle.fontSize = Sz(20);
            _btn.fontSize = Sz(20);
            // The track and thumb heights are fixed, and `Slider` uses them to centre its drawing
            // in the row.
            _track.fixedHeight = Mathf.Round(12f * scale);
            _thumb.fixedHeight = Mathf.Round(26f * scale);
            _thumb.fixedWidth = Mathf.Round(16f * scale);
        }

        /// <summary>
        /// A 1×1 texture stretched by `DrawTexture` serves as a flat colour fill.
        /// </summary>
        static Texture2D Solid(Color c) {
            var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t;
        }

        /// <summary>Suwak z wypełnionym torem w kolorze runy i własnym uchwytem.</summary>
        float Slider(Rect r, float v, float lo, float hi, Color fill) {
            // The track is centred vertically in `r` using the style's fixed height.
            float h = _track.fixedHeight;
            Rect track = new Rect(r.x, r.y + (r.height - h) / 2f, r.width, h);
            float f = hi > lo ? Mathf.Clamp01((v - lo) / (hi - lo)) : 1f;
            // The built-in slider does the dragging. The fill and thumb drawn after it cover its
            // default look.
            v = GUI.HorizontalSlider(track, v, lo, hi, _track, _thumb);
            // When `hi` equals `lo` the fill is full (f=1), which avoids division by zero.
            f = hi > lo ? Mathf.Clamp01((v - lo) / (hi - lo)) : 1f;
            Color prev = GUI.color;
            GUI.color = new Color(fill.r, fill.g, fill.b, 0.85f);
            // The fill is tinted with the rune colour at 85% opacity and reaches the thumb
            // position.
            GUI.DrawTexture(new Rect(track.x, track.y, track.width * f, track.height), _fillTex);
            GUI.color = prev;
            float tw = _thumb.fixedWidth, th = _thumb.fixedHeight;
            // The thumb is placed across the track width minus its own width. Example: width 300,
            // thumb 16, f=0.5 gives x+142.
            GUI.DrawTexture(new Rect(track.x + (track.width - tw) * f,
                r.y + (r.height - th) / 2f, tw, th), _thumbTex);
            return v;
        }

        /// <summary>Obwódka prostokąta o grubości `t`.</summary>
        static void Frame(Rect r, float t, Texture2D tex) {
            // Four strips of thickness `t` are drawn inside `r`, so the frame never extends past
            // the rectangle.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        /// <summary>
        /// Wrapped text is sized by the style at width `w`. The bottom edge is returned so callers
        /// can chain blocks vertically.
        /// </summary>
        static float FlowLabel(string text, GUIStyle st, float x, float y, float w) {
            float h = st.CalcHeight(new GUIContent(text), w);
            GUI.Label(new Rect(x, y, w, h), text, st);
            return y + h;
        }

        /// <summary>Ile rodzajów strażników wejdzie w jeden wiersz przycisków.</summary>
        internal static int ButtonsPerRow(float width, float widest, float gap, int n) {
            // Tries `n` down to 2 per row and returns the first count whose cells are at least
            // `widest`. If none fit, 1 is returned even when one button is wider than `width`.
            for (int perRow = n; perRow > 1; perRow--)
                if ((width - gap * (perRow - 1)) / perRow >= widest) return perRow;
            return 1;
        }
        /// <summary>
        /// Starts 10 s in the past, so the first Gebo click is never held back by the 0.6 s
        /// throttle.
        /// </summary>
        float _geboSentAt = -10f;

        /// <summary>
        /// One titled group of the grid. `RowsCoverOrder` checks that the groups together list each
        /// pillar rune once.
        /// </summary>
        internal sealed class RuneRow {
            public string Title;
            public MagiaRuneId[] Ids;
        }
    }
}
