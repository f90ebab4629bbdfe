/*
 * Draws an immediate-mode (OnGUI) window for a well object where the player picks an event or a
 * summon, checks its costs, cooldown and requirements, and confirms it. The static Open and Close
 * methods drive one lazily created, scene-persistent component. Open stores the
 * MagiaStudnia963Piece and resets selection and scroll. Update closes the window on Esc, right
 * click, a missing player or piece, or distance. Each OnGUI pass lays out a tab bar, a scrolling
 * list of rows and a detail column, all reading state from the piece's Eval and data from
 * MagiaStudnia963Rules, and a confirmed choice goes back to the piece's RequestSummon.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wielki, ladny panel studni. Karta = jedno wydarzenie/przywolanie. Lista
    // przewija sie kolkiem myszy.
    // Dwie zakladki: Wydarzenia i Przywolanie.

    public class MagiaStudnia963Panel : MonoBehaviour
    {
        /// <summary>
        /// The single instance, created on first use by Inst. IsOpen stays false while this is
        /// null, even if s_open is set.
        /// </summary>
        private static MagiaStudnia963Panel s_inst;
        /// <summary>
        /// Shared open flag. Close clears it without destroying the instance, so the same
        /// GameObject and its cached styles are reused on the next Open.
        /// </summary>
        private static bool s_open;
        // Kolko zgloszone przez NoteWheel (przewija liste).
        private static float s_wheel;
        /// <summary>
        /// Wheel input from outside the GUI loop is only summed here. OnGUI turns the total into
        /// scroll offset and resets it to zero.
        /// </summary>
        internal static void NoteWheel(float v) { s_wheel += v; }
        // Ostatnia klatka zamkniecia panelu.
        private static int s_closedFrame = -10;
        // Blokuje menu, gdy panel jest otwarty, i jeszcze klatke po zamknieciu.
        public static bool BlocksMenu => IsOpen || s_closedFrame >= UnityEngine.Time.frameCount - 1;

        private MagiaStudnia963Piece _piece;
        /// <summary>
        /// Selected row code. A tab switch sets it to 0 or 1000, a row click sets it to that row's
        /// code, and DrawDetail reads it.
        /// </summary>
        private int _sel;
        /// <summary>
        /// True while the Summon tab is shown. It decides which code range the list draws: 0–16 or
        /// 1000 upward.
        /// </summary>
        private bool _summonTab;
        private Vector2 _scroll;
        /// <summary>
        /// If the panel opens in frame F, Update accepts Esc or right click only from frame F+3, so
        /// the input that opened it cannot also close it.
        /// </summary>
        private int _openedFrame; // klatka otwarcia: pierwsze klatki NIE zamykaja

        // style
        private GUIStyle _box, _titleSt, _sub, _row, _rowOn, _muted, _gold, _btn, _btnOff, _chip, _chipBad, _chipFg, _chipFgBad, _status, _lockSt, _goldDim, _fateRow, _tab, _tabOn, _placeLand, _placeWater, _placeSky, _placeFate;
        /// <summary>
        /// Solid-colour textures backing the styles. They are created once in EnsureStyles,
        /// together with the styles.
        /// </summary>
        private Texture2D _bg, _rowBg, _rowHi, _goldTex, _btnTex, _badTex, _fateTex, _landTex, _waterTex, _skyTex;

        public static bool IsOpen => s_inst != null && s_open;

        /// <summary>
        /// Creates the panel GameObject on first call and marks it DontDestroyOnLoad, so one
        /// instance survives scene loads. Later calls return the stored instance.
        /// </summary>
        private static MagiaStudnia963Panel Inst()
        {
            if (s_inst == null)
            {
                GameObject go = new GameObject("MagiaStudnia963Panel");
                DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaStudnia963Panel>();
            }
            return s_inst;
        }

        // Otwiera studnie nowym zestawem kart (wydarzenia Valheima).
        public static void Open(MagiaStudnia963Piece piece)
        {
            MagiaStudnia963Panel inst = Inst();
            inst._piece = piece;
            inst._sel = 0;
            // Every Open starts on the Events tab with code 0 selected and the list at the top,
            // whatever was shown before.
            inst._summonTab = false;
            inst._scroll = Vector2.zero;
            s_open = true;
            // Stored for the input grace period checked in Update.
            inst._openedFrame = UnityEngine.Time.frameCount;
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// Works before any Open, because it only touches the instance when one exists.
        /// </summary>
        public static void Close()
        {
            s_open = false;
            // This frame number keeps BlocksMenu true for the closing frame and the next one. If
            // the panel closes in frame 100, the check holds at frames 100 and 101 and ends at
            // frame 102.
            s_closedFrame = UnityEngine.Time.frameCount;
            // Clearing the piece also stops OnGUI, which requires a piece as well as s_open.
            if (s_inst != null) s_inst._piece = null;
        }

        /// <summary>
        /// Runs every frame but acts only while open. Any exception is logged through MagiaLog.Site
        /// instead of propagating.
        /// </summary>
        private void Update()
        {
            if (!s_open) return;
            try
            {
                // Esc / prawy = wyjscie. Nie w pierwszych klatkach od otwarcia.
                // Panel zamyka sie tez, gdy gracz odejdzie od studni (> 5.5 m).
            if (UnityEngine.Time.frameCount > _openedFrame + 2 &&
                (UnityEngine.Input.GetKeyDown(KeyCode.Escape) || UnityEngine.Input.GetMouseButtonDown(1)))
            {
                Close();
                return;
            }
                Player p = Player.m_localPlayer;
                // A vanished player or piece closes the panel instead of leaving it drawn against
                // a null reference.
                if (p == null || _piece == null) { Close(); return; }
                // Distance between the local player and the piece is checked every frame. Going
                // beyond 5.5 m closes the panel.
                if (UnityEngine.Vector3.Distance(p.transform.position, _piece.transform.position) > 5.5f) Close();
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.PanelUp", e); }
        }

        /// <summary>
        /// Rebuilds the whole window on each GUI pass. An exception is logged and ends that pass.
        /// </summary>
        private void OnGUI()
        {
            // While MagiaHudGate.ConsoleOpen is true nothing is drawn, but the panel stays open
            // and reappears afterwards.
            if (MagiaHudGate.ConsoleOpen) return;
            if (!s_open || _piece == null) return;
            try
            {
                // Styles are built here because GUI.skin is only accessible inside OnGUI. After
                // the first call EnsureStyles returns at once.
                EnsureStyles();
                bool en = MagiaStudnia963Piece.En();
                // panel WIELKOSCI ekranu – proporcjonalny do rozdzielczosci gry
                float k = UnityEngine.Mathf.Clamp(UnityEngine.Screen.height / 1080f, 0.75f, 1.4f);
                // Scale k is screen height over 1080, clamped to 0.75–1.4, and every size is
                // multiplied by it. At 1440 px k is about 1.33, giving a panel of about 1307 by
                // 827 px. At 720 px k stays 0.75 (735 by 465), and at 2160 px it caps at 1.4.
                float pw = 980f * k, ph = 620f * k;
                // Centred horizontally. Vertically, 42% of the spare height sits above the panel,
                // so it rests slightly above centre.
                Rect panel = new Rect((UnityEngine.Screen.width - pw) * 0.5f, (UnityEngine.Screen.height - ph) * 0.42f, pw, ph);
                GUI.Box(panel, GUIContent.none, _box);
                // The layout area is inset 22k left and right, 16k at the top and 12k at the
                // bottom.
                Rect area = new Rect(panel.x + 22f * k, panel.y + 16f * k, panel.width - 44f * k, panel.height - 28f * k);
                GUILayout.BeginArea(area);

                GUILayout.BeginHorizontal();
                GUILayout.Label(en ? "ODIN'S WELL" : "STUDNIA ODYNA", _titleSt);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(en ? MagiaStudnia963Rules.CloseEn : MagiaStudnia963Rules.ClosePl, _btnOff, GUILayout.Width(110f * k), GUILayout.Height(28f * k))) Close();
                GUILayout.EndHorizontal();
                GUILayout.Label(en ? MagiaStudnia963Rules.SubEn : MagiaStudnia963Rules.SubPl, _sub);
                GUILayout.Space(8f * k);

                Player p = Player.m_localPlayer;

                GUILayout.BeginHorizontal();
                // The list column takes 48% of the panel width. The detail column gets the rest
                // after a 16k gap.
                GUILayout.BeginVertical(GUILayout.Width(panel.width * 0.48f)); // lewa kolumna – LISTA

                // ZAKLADKI: Wydarzenia / Przywolanie
                GUILayout.BeginHorizontal();
                // Clicking the tab that is already active does nothing. Switching resets the
                // selection to the first code of the new tab and scrolls to the top, and the
                // active tab is drawn with _tabOn.
                if (GUILayout.Button(en ? "Events" : "Wydarzenia", _summonTab ? _tab : _tabOn, GUILayout.Height(30f * k))) { if (_summonTab) { _summonTab = false; _sel = 0; _scroll = Vector2.zero; } }
                // Summon codes start at 1000, so _sel 1000 is the first summon.
                if (GUILayout.Button(en ? "Summon" : "Przywołanie", _summonTab ? _tabOn : _tab, GUILayout.Height(30f * k))) { if (!_summonTab) { _summonTab = true; _sel = 1000; _scroll = Vector2.zero; } }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f * k);

                // Kolko PRZEWIJA LISTE: z NoteWheel i ze zdarzenia ScrollWheel.
                if (Mathf.Abs(s_wheel) > 0.0001f)
                {
                    // Each NoteWheel unit moves 280 px, and positive values scroll up: 0.5 at
                    // _scroll.y 600 gives 460. Only the lower bound is clamped here; the scroll
                    // view limits the upper end. Unity calls OnGUI several times per frame, so the
                    // total is consumed by whichever pass sees it first.
                    _scroll.y = Mathf.Max(0f, _scroll.y - s_wheel * 280f);
                    s_wheel = 0f;
                    // Because s_wheelLog is static, the info line is written once per session, not
                    // on every scroll.
                    if (!s_wheelLog)
                    {
                        s_wheelLog = true;
                        try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4138: kolko przewija liste"); }
                        catch (Exception le) { MagiaLog.Site("Studnia4138.Kolko", le); }
                    }
                }
                Event we = Event.current;
                if (we != null && we.type == EventType.ScrollWheel)
                {
                    // Native ScrollWheel deltas are scaled by 18 px, with the opposite sign to
                    // NoteWheel, so delta.y 3 moves the list 54 px down.
                    _scroll.y = Mathf.Max(0f, _scroll.y + we.delta.y * 18f);
                    // Using the event marks it as used, so the scroll view below does not apply
                    // the same wheel step again.
                    we.Use();
                }
                // The horizontal bar is off and the vertical bar is always shown. The view takes
                // the remaining height of the column.
                _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUILayout.ExpandHeight(true));
                if (_summonTab)
                {
                    for (int i = 0; i < MagiaStudnia963Rules.SummonCount; i++)
                        DrawRow(1000 + i, p, en, k);
                }
                else
                {
                    // Events are codes 0 through 16, a fixed count of 17, while summons use
                    // SummonCount.
                    for (int i = 0; i < 17; i++) DrawRow(i, p, en, k);
                }
                GUILayout.EndScrollView();
                GUILayout.Label(en ? MagiaStudnia963Rules.FootEn : MagiaStudnia963Rules.FootPl, _muted);

                GUILayout.EndVertical();

                GUILayout.Space(16f * k);
                GUILayout.BeginVertical(); // prawa kolumna – SZCZEGOLY
                // The detail column follows the current _sel, including a change made by a row
                // click earlier in this pass.
                DrawDetail(p, en, k);
                GUILayout.EndVertical();

                GUILayout.EndHorizontal();

                GUILayout.EndArea();
            }
            catch (Exception e) { MagiaLog.Site("Studnia963.OnGUI", e); }
        }

        /// <summary>
        /// Maps a row's Place to its badge style. Any value other than Water, Sky or Fate, Land
        /// included, gets the land style.
        /// </summary>
        private GUIStyle PlaceStyle(MagiaStudnia963Rules.Place pl)
        {
            switch (pl)
            {
                case MagiaStudnia963Rules.Place.Water: return _placeWater;
                case MagiaStudnia963Rules.Place.Sky: return _placeSky;
                case MagiaStudnia963Rules.Place.Fate: return _placeFate;
                default: return _placeLand;
            }
        }

        /// <summary>
        /// Draws list row i as an empty button for the clickable background. The badge, title,
        /// status and cost chips are then painted over the button's rect with GUI.Label. The height
        /// is worked out first from the measured cost chips, so the button reserves room for them.
        /// </summary>
        private void DrawRow(int i, Player p, bool en, float k)
        {
            MagiaStudnia963Rules.EventSpec sp = MagiaStudnia963Rules.Entry(i);
            int have, need; string item; string dayBlockedBy;
            // Eval supplies the row state. Its dayBlockedBy output feeds the status text.
            MagiaStudnia963Rules.RowState st = _piece.Eval(i, p, out have, out need, out item, out dayBlockedBy);
            bool sel = i == _sel;
            bool fate = sp.Kind == MagiaStudnia963Rules.Kind.Fate;
            bool locked = st == MagiaStudnia963Rules.RowState.Locked;
            // A missing player gives a null inventory, which is passed on to the cost helpers as
            // is.
            Inventory inv = p != null ? p.GetInventory() : null;
            float innerW = 420f * k;

            float chipsH = 0f;
            // Chip height is the sum of each cost's measured height plus 3k, with a 22k floor for
            // rows with few or no costs. The row adds 34k for the title line and 8k of padding. At
            // k 1, two costs measuring 20 each give chipsH 46 and a row of 88 px.
            if (sp.Costs != null)
            {
                for (int ci = 0; ci < sp.Costs.Length; ci++)
                    chipsH += MagiaStudnia963OfferUi.MeasureCost(innerW, k, sp.Costs[ci], inv, en, locked ? _lockSt : _chipFg, _muted) + 3f * k;
            }
            if (chipsH < 22f * k) chipsH = 22f * k;
            float rowH = 34f * k + chipsH + 8f * k;

            // The empty label means the button only paints the background and registers the click
            // that selects this code. Selected rows use _rowOn and Fate-kind rows use _fateRow.
            if (GUILayout.Button("", sel ? _rowOn : (fate ? _fateRow : _row), GUILayout.Height(rowH))) _sel = i;
            // This rect is the origin for every overlay drawn in the row.
            Rect rr = GUILayoutUtility.GetLastRect();
            float x = rr.x + 10f * k, top = rr.y + 6f * k;

            // znacznik miejsca: kolorowa plakietka - miejsce = wizualne wyroznienie
            GUIStyle pst = PlaceStyle(sp.Place);
            string plLabel = MagiaStudnia963Rules.PlaceLabel(sp.Place, en);
            Vector2 pls = pst.CalcSize(new GUIContent(plLabel));
            GUI.Label(new Rect(x, top + 1f * k, pls.x + 8f * k, 20f * k), plLabel, pst);
            // The title starts 14k past the badge text width, which leaves a 6k gap after the
            // badge's own 8k of extra width.
            float left = x + pls.x + 14f * k;

            string name = (en ? sp.En : sp.Pl) +
                          (sp.Kind == MagiaStudnia963Rules.Kind.Summon && sp.Count > 1 ? " ×" + sp.Count : "");
            // The title ends at 62% of the row width, leaving the right side for the status.
            // Summons with Count above 1 get " ×Count" appended, and locked rows use dimmed gold.
            GUI.Label(new Rect(left, top, rr.width * 0.62f - (left - rr.x), 24f * k), name, locked ? _goldDim : _gold);

            // Boss jeszcze nie pokonany: przyciemniony tytul i napis blokady.
            string status = locked
                ? ((en ? "Locked: " : "Zablokowane: ") + (en ? sp.BossEn : sp.BossPl))
                : MagiaStudnia963Rules.StateLabel(st, en, dayBlockedBy, en ? sp.BossEn : sp.BossPl);
            // The status sits in the rightmost 200k, 10k from the edge. Locked rows name the
            // blocking boss from BossEn or BossPl, and NoOffering and Night states use the red
            // chip style.
            GUI.Label(new Rect(rr.xMax - 210f * k, top + 2f * k, 200f * k, 20f * k), status,
                locked ? _lockSt : ((st == MagiaStudnia963Rules.RowState.NoOffering || st == MagiaStudnia963Rules.RowState.Night) ? _chipBad : _status));

            // Koszt od razu na liscie
            float cx = x, cy = top + 27f * k, maxW = rr.xMax - 8f * k;
            // Costs stack downward from 27k below the row top, each one starting again at the left
            // margin x.
            for (int ci = 0; sp.Costs != null && ci < sp.Costs.Length; ci++)
            {
                MagiaStudnia963Rules.Cost c = sp.Costs[ci];
                // have2 is the amount credited toward c.Amount, and AnyTrophy costs are counted by
                // CountOne. When there is a usable alternative, meeting either the item or the
                // alternative credits the full Amount; otherwise only the main item count is
                // credited. With Amount 5 and AltAmount 2, holding 1 item and 3 alt gives 5, while
                // holding 1 and 1 gives 1 and the chip shows as short.
                int have2 = c.AnyTrophy ? MagiaStudnia963Piece.CountOne(inv, c, out _)
                    : (!string.IsNullOrEmpty(c.Alt) && c.AltAmount > 0
                        ? (MagiaStudnia963OfferUi.HaveItem(inv, c.Item) >= c.Amount || MagiaStudnia963OfferUi.HaveItem(inv, c.Alt) >= c.AltAmount ? c.Amount : MagiaStudnia963OfferUi.HaveItem(inv, c.Item))
                        : MagiaStudnia963OfferUi.HaveItem(inv, c.Item));
                // A locked row draws every chip in the lock style, whatever the inventory holds.
                bool shortOne = locked || have2 < c.Amount;
                GUIStyle ch = locked ? _lockSt : (shortOne ? _chipBad : _chip);
                GUIStyle cf = locked ? _lockSt : (shortOne ? _chipFgBad : _chipFg);
                if (ci > 0) cx = x;
                float cyBefore = cy;
                float rowWCo = MagiaStudnia963OfferUi.DrawCost(ref cx, ref cy, x, maxW, k, c, inv, en, ch, cf, _muted, true);
                // DrawCost's return is used as the height of this cost, so the next one starts 3k
                // below it. This matches the 3k spacing added in chipsH.
                cy = cyBefore + rowWCo + 3f * k;
                cx = x;
            }
        }

        /// <summary>
        /// Fills the right column for _sel: name, description, location, costs, cooldown,
        /// requirements and the confirm button. It calls Eval again for the selected code.
        /// </summary>
        private void DrawDetail(Player p, bool en, float k)
        {
            // An invalid code leaves the column empty.
            if (!MagiaStudnia963Rules.ValidCode(_sel)) return; // brak tresci - nie rysuj
            MagiaStudnia963Rules.EventSpec e = MagiaStudnia963Rules.Entry(_sel);
            int have, need; string item; string dayBlockedBy;
            MagiaStudnia963Rules.RowState st = _piece.Eval(_sel, p, out have, out need, out item, out dayBlockedBy);

            GUILayout.Label((en ? e.En : e.Pl) + (e.Kind == MagiaStudnia963Rules.Kind.Summon && e.Count > 1 ? " ×" + e.Count : ""), _gold);
            GUILayout.Label(en ? e.DescEn : e.DescPl, _sub);
            // The location suffix takes the first match in this order: Fate place, then the Gon,
            // Ulv and Giant kinds with their own wording, then Water or Sky places at 40–250 m
            // from the well, and otherwise 40–180 m from the well.
            GUILayout.Label((en ? "Where: " : "Gdzie: ") + MagiaStudnia963Rules.PlaceLabel(e.Place, en) +
                (e.Place == MagiaStudnia963Rules.Place.Fate ? (en ? " – like the rolled event" : " – jak wylosowane wydarzenie")
                 : e.Kind == MagiaStudnia963Rules.Kind.Gon ? (en ? " – from the sea toward the shore" : " – od morza ku brzegowi")
                 : e.Kind == MagiaStudnia963Rules.Kind.Ulv ? (en ? ", 80–150 m from you" : ", 80–150 m od ciebie")
                 : e.Kind == MagiaStudnia963Rules.Kind.Giant ? (en ? ", 200–240 m from you" : ", 200–240 m od ciebie")
                 : (e.Place == MagiaStudnia963Rules.Place.Water || e.Place == MagiaStudnia963Rules.Place.Sky ? (en ? ", 40–250 m from the well" : ", 40–250 m od studni") : (en ? ", 40–180 m from the well" : ", 40–180 m od studni"))), _muted);
            if (e.RuneWorld)
                GUILayout.Label(en ? "Rune World event." : "Zdarzenie Rune World.", _muted);

            GUILayout.Space(10f * k);
            GUILayout.Label(en ? MagiaStudnia963Rules.CostHeadEn : MagiaStudnia963Rules.CostHeadPl, _gold);
            Inventory inv = p != null ? p.GetInventory() : null;
            for (int ci = 0; e.Costs != null && ci < e.Costs.Length; ci++)
            {
                MagiaStudnia963Rules.Cost c = e.Costs[ci];
                // Same crediting rule as DrawRow, but here shortness depends on the inventory
                // alone, because the locked state is not added as it is in the list.
                int have2 = c.AnyTrophy ? MagiaStudnia963Piece.CountOne(inv, c, out _)
                    : (!string.IsNullOrEmpty(c.Alt) && c.AltAmount > 0
                        ? (MagiaStudnia963OfferUi.HaveItem(inv, c.Item) >= c.Amount || MagiaStudnia963OfferUi.HaveItem(inv, c.Alt) >= c.AltAmount ? c.Amount : MagiaStudnia963OfferUi.HaveItem(inv, c.Item))
                        : MagiaStudnia963OfferUi.HaveItem(inv, c.Item));
                bool shortOne = have2 < c.Amount;
                MagiaStudnia963OfferUi.DrawDetailCost(c, inv, en, k, shortOne ? _chipBad : _chip, shortOne ? _chipFgBad : _chipFg, _muted);
            }

            GUILayout.Space(8f * k);
            GUILayout.Label(en ? MagiaStudnia963Rules.CdHeadEn : MagiaStudnia963Rules.CdHeadPl, _gold);
            // In Cooldown state the text is "Recharging" plus dayBlockedBy from Eval. Otherwise it
            // shows the entry's CooldownDays, with "ready now" added only when the state is Ready.
            string cd = st == MagiaStudnia963Rules.RowState.Cooldown ? ((en ? "Recharging " : "Odnowienie ") + dayBlockedBy)
                : ((en ? MagiaStudnia963Rules.DaysEn(e.CooldownDays) : MagiaStudnia963Rules.DaysPl(e.CooldownDays)) + (st == MagiaStudnia963Rules.RowState.Ready ? (en ? " — ready now" : " — teraz gotowe") : ""));
            GUILayout.Label(cd, _sub);

            GUILayout.Space(8f * k);
            GUILayout.Label(en ? MagiaStudnia963Rules.NeedHeadEn : MagiaStudnia963Rules.NeedHeadPl, _gold);
            // The requirement line turns red only when the entry is Locked.
            GUILayout.Label(MagiaStudnia963Rules.RequiresLabel(e, en), st == MagiaStudnia963Rules.RowState.Locked ? _chipBad : _sub);
            if (e.NightOnly) GUILayout.Label(en ? "Only at night." : "Tylko nocą.", _muted);

            // This flexible space pushes the confirm button to the bottom of the column.
            GUILayout.FlexibleSpace();
            bool ok = st == MagiaStudnia963Rules.RowState.Ready;
            // The button responds only in Ready state, and ok is checked again on click.
            // GUI.enabled is reset to true afterwards so later GUI in this pass is not drawn
            // disabled.
            GUI.enabled = ok;
            if (GUILayout.Button(en ? MagiaStudnia963Rules.ConfirmEn : MagiaStudnia963Rules.ConfirmPl, ok ? _btn : _btnOff, GUILayout.Height(40f * k), GUILayout.Width(220f * k)))
            {
                // RequestSummon receives the selected code: 0–16 for events, 1000 upward for
                // summons.
                if (ok && _piece != null) _piece.RequestSummon(_sel);
            }
            GUI.enabled = true;
        }

        private static bool s_wheelLog;

        /// <summary>
        /// Builds a 2×2 RGBA texture without mipmaps, with all four pixels set to c. Apply uploads
        /// the pixels so the texture can serve as a style background.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.SetPixels(new Color[] { c, c, c, c });
            t.Apply();
            return t;
        }

        private void EnsureStyles()
        {
            // _box acts as the guard, so the textures and styles are built once per instance, on
            // the first OnGUI pass.
            if (_box != null) return;
            _bg = Solid(new Color(0.07f, 0.06f, 0.045f, 0.94f));
            _rowBg = Solid(new Color(0.16f, 0.12f, 0.08f, 0.9f));
            _rowHi = Solid(new Color(0.20f, 0.15f, 0.07f, 0.95f));
            _goldTex = Solid(new Color(0.72f, 0.58f, 0.28f, 1f));
            _btnTex = Solid(new Color(0.78f, 0.62f, 0.28f, 1f));
            _badTex = Solid(new Color(0.42f, 0.08f, 0.06f, 0.95f));
            // Order matters in what follows. Styles made with the copy constructor (_rowOn from
            // _row, _btnOff from _btn, _chipBad from _chip, _lockSt from _status, _tab from
            // _btnOff) copy their source as it is at that moment, so each source must be finished
            // first.
            _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg }, border = new RectOffset(8, 8, 8, 8) };
            _titleSt = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.93f, 0.82f, 0.50f) } };
            _sub = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, normal = { textColor = new Color(0.78f, 0.70f, 0.52f) } };
            _row = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.UpperLeft, normal = { background = _rowBg, textColor = Color.white }, hover = { background = _rowHi }, active = { background = _rowHi }, border = new RectOffset(6, 6, 6, 6) };
            // Only the resting background differs, so the selected row looks like a hovered one.
            _rowOn = new GUIStyle(_row) { normal = { background = _rowHi } };
            _muted = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, normal = { textColor = new Color(0.86f, 0.80f, 0.66f) } };
            _gold = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.93f, 0.82f, 0.50f) } };
            _btn = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { background = _btnTex, textColor = new Color(0.12f, 0.09f, 0.04f) }, hover = { background = _goldTex, textColor = Color.black } };
            // Keeps _btn's bold font and gold hover but rests on the row background. The Close
            // button and the inactive tab use this look.
            _btnOff = new GUIStyle(_btn) { normal = { background = _rowBg, textColor = new Color(0.7f, 0.65f, 0.5f) } };
            _chip = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(6, 6, 2, 2), normal = { background = _rowBg, textColor = new Color(0.9f, 0.82f, 0.6f) } };
            _chipBad = new GUIStyle(_chip) { normal = { background = _badTex, textColor = new Color(1f, 0.85f, 0.75f) } };
            _chipFg = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0), normal = { textColor = new Color(0.9f, 0.82f, 0.6f) } };
            _chipFgBad = new GUIStyle(_chipFg) { normal = { textColor = new Color(1f, 0.85f, 0.75f) } };
            _status = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperRight, normal = { textColor = new Color(0.75f, 0.68f, 0.42f) } };
            // Keeps the right alignment of _status, with a paler text colour.
            _lockSt = new GUIStyle(_status) { normal = { textColor = new Color(0.9f, 0.86f, 0.74f) } };
            _fateTex = Solid(new Color(0.26f, 0.19f, 0.06f, 0.95f));
            _landTex = Solid(new Color(0.30f, 0.38f, 0.18f, 1.00f));
            _waterTex = Solid(new Color(0.14f, 0.30f, 0.48f, 1.00f));
            _skyTex = Solid(new Color(0.40f, 0.52f, 0.62f, 1.00f));
            _goldDim = new GUIStyle(_gold) { normal = { textColor = new Color(0.88f, 0.82f, 0.68f) } };
            // kontrast listy
            try { MagiaRunicznaPlugin.Log?.LogInfo("Studnia 4138: mocniejszy kontrast listy"); }
            catch (Exception ce) { MagiaLog.Site("Studnia4138.Kontrast", ce); }
            // Fate rows keep _row's hover and active backgrounds; only the resting background
            // changes.
            _fateRow = new GUIStyle(_row) { normal = { background = _fateTex, textColor = Color.white } };
            _tab = new GUIStyle(_btnOff) { fontSize = 14 };
            _tabOn = new GUIStyle(_btn) { fontSize = 14 };
            // Shared base for the four place badges. Each variant below sets only its background
            // and text colour.
            GUIStyle plBase = new GUIStyle(GUI.skin.label) {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(4, 4, 1, 1), normal = { textColor = new Color(0.96f, 0.94f, 0.86f) } };
            _placeLand = new GUIStyle(plBase) { normal = { background = _landTex, textColor = new Color(0.96f, 0.94f, 0.86f) } };
            _placeWater = new GUIStyle(plBase) { normal = { background = _waterTex, textColor = new Color(0.96f, 0.94f, 0.86f) } };
            // Sky and Fate badges use dark text on their lighter backgrounds, while Land and Water
            // use light text.
            _placeSky = new GUIStyle(plBase) { normal = { background = _skyTex, textColor = new Color(0.10f, 0.12f, 0.16f) } };
            _placeFate = new GUIStyle(plBase) { normal = { background = _goldTex, textColor = new Color(0.12f, 0.09f, 0.04f) } };
        }
    }
}
