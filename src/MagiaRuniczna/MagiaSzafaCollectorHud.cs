/*
 * Draws an IMGUI storage panel for a collector piece: it lists the items held in the wardrobes
 * linked to that collector and lets the player pick one item and move a chosen quantity into their
 * own inventory. Open stores the collector and player in static fields, opens the game's inventory
 * GUI on the collector's container and shows the panel, and Close releases the container and
 * resets that state. OnGUI, hooked up once through EnsureGui, redraws the whole panel on every
 * IMGUI event while it is shown. The linked-wardrobe list is refreshed every 0.25 s and the search
 * hits are cached for 0.4 s. A take runs as a chain of network requests, one stack per step, and
 * _busy blocks new picks until the chain ends.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Kolektor: hub magazynu przy szafach (skalowany panel Magii). Lista z powiązanych szaf;
/// jeden wybrany przedmiot — ilość i „Weź” w szarej karcie pod siatką.
/// </summary>
internal static class MagiaSzafaCollectorHud
{
    /// <summary>
    /// Set only after MagiaGuiGate.Attach returns without throwing, so EnsureGui builds the host
    /// object at most once but tries again on the next call if an attempt failed.
    /// </summary>
    static bool s_gui;

    internal static bool IsOpen => _show;
    /// <summary>
    /// Null after Close, or after Open was called with a null collector or player.
    /// </summary>
    internal static MagiaSzafaCollectorPiece CurrentPiece => _col;

    internal static void EnsureGui()
    {
        if (s_gui) return;
        try
        {
            var go = new GameObject("MagiaSzafaCollectorHud");
            // Keeping the host object across scene loads lets the one-time s_gui flag stay valid
            // for the rest of the process.
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The predicate handed to Attach reads _show and MagiaHudGate.InGame, so the draw
            // callback depends on both the open flag and the game state.
            MagiaGuiGate.Attach(go, "Kolektor", () => _show && MagiaHudGate.InGame, OnGUI);
            s_gui = true;
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(EnsureGui), e); }
    }

    /// <summary>
    /// Every per-session field is reset before deciding to show. The panel is shown only when both
    /// col and user are non-null, and MagiaPanelInput.CollectorOpen mirrors that result.
    /// </summary>
    internal static void Open(MagiaSzafaCollectorPiece col, Player user)
    {
        EnsureGui();
        _col = col;
        _user = user;
        _linkedCache = null;
        _show = col != null && user != null;
        MagiaPanelInput.CollectorOpen = _show;
        _query = "";
        _busy = false;
        _hitsCache = null;
        // This frame number is passed to MagiaPanelClose.Now on each draw, which decides whether
        // the panel should close.
        _openedFrame = Time.frameCount;
        // Records whether Open showed the inventory GUI, so that Close hides it only in that case.
        _openedInv = false;
        _hasSel = false;
        _qty = 1;
        _qtyText = "1";
        _status = "";
        if (_show)
        {
            try
            {
                var box = col != null ? col.Box : null;
                if (box != null)
                {
                    // The container and its Inventory get the same display name. The Inventory
                    // field is written through AccessTools reflection, and if the field is not
                    // found (f is null) the rename is skipped. A failure is logged under its own
                    // tag so the rest of Open still runs.
                    const string name = "Do rozłożenia";
                    box.m_name = name;
                    try
                    {
                        var inv = box.GetInventory();
                        var f = AccessTools.Field(typeof(Inventory), "m_name");
                        if (f != null && inv != null) f.SetValue(inv, name);
                    }
                    catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Open) + "#name", e); }
                    if (InventoryGui.instance != null)
                    {
                        // Opens the inventory GUI with the collector's container as the other
                        // side. This is the "Do rozłożenia" target that the hint label tells the
                        // player to drag items into.
                        InventoryGui.instance.Show(box, 1);
                        _openedInv = true;
                    }
                    // Marks the container as in use; Close clears the flag with SetInUse(false).
                    try { box.SetInUse(true); } catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Open) + "#inuse", e); }
                }
                else if (InventoryGui.instance != null && !InventoryGui.IsVisible())
                {
                    InventoryGui.instance.Show(null, 1);
                    _openedInv = true;
                }
                ZCursor.Show();
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Open) + "Inv", e); }
        }
    }

    /// <summary>
    /// Releases the container's in-use flag before clearing _col, because the container is reached
    /// through _col. Each step has its own try block, so a failure there never stops the state
    /// reset. _linkedCache is not cleared here; Open clears it instead.
    /// </summary>
    internal static void Close()
    {
        try
        {
            var box = _col != null ? _col.Box : null;
            if (box != null)
            {
                try { box.SetInUse(false); }
                catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Close) + "#SetInUse", e); }
            }
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Close) + "#inuse", e); }
        _show = false;
        _col = null;
        _user = null;
        _busy = false;
        _hitsCache = null;
        _hasSel = false;
        _status = "";
        MagiaPanelInput.CollectorOpen = false;
        // Hides the inventory only when Open showed it and it is still visible.
        if (_openedInv)
        {
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(Close) + "Inv", e); }
        }
        _openedInv = false;
    }

    /// <summary>
    /// Drops the hit cache and zeroes its timestamp, so the next CurrentHits call rebuilds from the
    /// wardrobes instead of reusing stale totals.
    /// </summary>
    static void Invalidate()
    {
        _hitsCache = null;
        _hitsAt = 0f;
    }

    internal static void OnGUI()
    {
        // If the feature is turned off while the panel is open, nothing is drawn, but the open
        // state is left as it is.
        if (!_show || _col == null || _user == null || !MagiaSzafa.Enabled) return;
        try
        {
            // Returns right after Close so nothing is drawn from the state that Close has just
            // cleared.
            if (MagiaPanelClose.Now(_openedFrame))
            {
                Close();
                return;
            }
            EnsureSkin();
            float sw = Screen.width, sh = Screen.height;
            float sc = GamePanelSkin.Scale(sw, sh);
            float margin = MagiaPasChrome.LargeEdgePad(sc);
            // Width is capped at 48% of the screen or 640·sc, plus both margins. For example, at
            // 1920×1080 with sc = 1 the cap is min(921.6, 640) = 640 plus two margins, and the
            // height is min(842.4, 680) = 680.
            float w = Mathf.Min(sw * 0.48f, 640f * sc) + 2f * margin;
            float h = Mathf.Min(sh * 0.78f, 680f * sc);
            MagiaPasChrome.PlaceBesideInventory(w, h, margin, sc, out float x, out float y);
            // When the inventory is hidden, the spot beside the inventory is replaced by a
            // horizontally centred position 8% from the top. FitAboveHud2 may then move y or
            // shrink h through its ref parameters.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                x = (sw - w) * 0.5f;
                y = sh * 0.08f;
                MagiaHud2PanelRules.FitAboveHud2(sw, sh, 0f, ref y, ref h);
            }
            // When the slot panel is shown, x is pushed to 40·sc past its right edge, but never so
            // far that the right edge comes within 4 px of the screen edge, and never left of the
            // current x. For example, with xMax = 500, sc = 1, sw = 1920 and w = 700, afterX =
            // min(540, 1216) = 540, so x becomes max(x, 540).
            if (MagiaSlotyPanel.Shown)
            {
                float afterX = MagiaSlotyPanel.Area.xMax + 40f * sc;
                x = Mathf.Max(x, Mathf.Min(afterX, sw - w - 4f));
                y = Mathf.Min(y, sh * 0.03f);
            }
            var panel = new Rect(x, y, w, h);
            MagiaPasChrome.WindowThin(panel, sc);
            var r = MagiaPasChrome.ContentRectThin(panel, sc);
            MagiaPasChrome.LogContentRectOnce("Kolektor", panel, r, sc);
            // Unscaled time keeps the 0.25 s refresh running while the game's time scale is zero.
            // LinkedWardrobes also writes a distance value into _nearestCache through its out
            // parameter.
            if (_linkedCache == null || Time.unscaledTime >= _linkAt)
            {
                _linkAt = Time.unscaledTime + 0.25f;
                _linkedCache = _col.LinkedWardrobes(out _nearestCache);
            }
            _ = _nearestCache;
            var linked = _linkedCache;
            _linkCount = linked != null ? linked.Count : 0;
            float titleH = Mathf.Max(30f * sc, 36f * sc);
            float btnH = MagiaPasChrome.ButtonHeight(_body, sc, 36f * sc);
            float closeW = MagiaPasChrome.ButtonWidth("Zamknij", _body, sc, 130f * sc);
            if (MagiaPasChrome.Button(new Rect(r.xMax - closeW, r.y + (titleH - btnH) * 0.5f, closeW, btnH), "Zamknij", _body, sc))
            {
                Close();
                return;
            }
            var title = "Kolektor szafy".ToUpperInvariant();
            // Compares style references, so the title style is cloned again only when EnsureSkin
            // has replaced _head. Font size and font are then applied to it on every frame.
            if (_titleSt857 == null || _titleSrc857 != _head)
            {
                _titleSrc857 = _head;
                _titleSt857 = new GUIStyle(_head) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            }
            var titleSt = _titleSt857;
            titleSt.fontSize = Mathf.Max(_head.fontSize, Mathf.RoundToInt(32f * sc));
            if (GamePanelSkin.TitleFont != null) titleSt.font = GamePanelSkin.TitleFont;
            GamePanelSkin.Label(new Rect(r.x, r.y, r.width - closeW - 8f * sc, titleH), title, titleSt);
            MagiaPasChrome.DividerH(new Rect(r.x, r.y + titleH, r.width, 8f * sc), sc);
            float infoY = r.y + titleH + 10f * sc;
            GamePanelSkin.Label(new Rect(r.x, infoY, r.width * 0.7f, 22f * sc), "Powiązane szafy: " + _linkCount, _body);
            GamePanelSkin.Label(new Rect(r.x, infoY + 22f * sc, r.width, 20f * sc),
                "W magazynie  ·  przeciągnij do „Do rozłożenia”", _small);
            float searchY = infoY + 46f * sc;
            float searchH = 36f * sc;
            MagiaPasChrome.Card(new Rect(r.x, searchY, r.width, searchH + 8f * sc), sc);
            GamePanelSkin.Label(new Rect(r.x + 10f * sc, searchY + 4f * sc, 120f * sc, searchH), "Nazwa", _body);
            var box = new GUIStyle(GUI.skin.textField)
            {
                fontSize = Mathf.Max(16, Mathf.RoundToInt(20f * sc)),
                font = GamePanelSkin.BodyFont,
                alignment = TextAnchor.MiddleLeft
            };
            // The control name lets MagiaTextEntry.Mark identify this field; the query is capped
            // at 48 characters.
            GUI.SetNextControlName("MagiaKolektorSearch");
            var nextQ = GUI.TextField(new Rect(r.x + 100f * sc, searchY + 8f * sc, r.width - 120f * sc, searchH - 8f * sc), _query ?? "", 48, box);
            MagiaTextEntry.Mark("MagiaKolektorSearch");
            // Editing the query does not call Invalidate, because CurrentHits applies _query to
            // the cached hits on every call and the new filter shows at once.
            if (nextQ != _query)
            {
                _query = nextQ;
            }
            float pad0 = MagiaPasChrome.ButtonHeight(_body, sc, 30f * sc);
            // With an item picked, the space for the take bar comes from TakePanelHeight;
            // otherwise a fixed 48·sc strip is reserved, so the grid height changes when a tile is
            // picked.
            float takeH = _hasSel ? MagiaSzafaCollectorTakeBarRules.TakePanelHeight(pad0, sc) : 48f * sc;
            float footerH = 20f * sc;
            float listY = searchY + searchH + 16f * sc;
            float listBottom = r.yMax - takeH - footerH - 8f * sc;
            // CurrentHits returns query-filtered hits per wardrobe slot; AggregateByPrefab merges
            // them into the entries drawn as tiles.
            var hits = MagiaSzafaRules.AggregateByPrefab(CurrentHits(linked));
            MagiaBeltLayout.CollectorItemTileSize(sc, out float tile, out float cellH);
            float gap = 8f * sc;
            float listPad = 8f * sc;
            float innerW = r.width - 2f * listPad;
            // Uses floor((innerW + gap) / (tile + gap)), with a minimum of 1. For example, innerW
            // = 624, tile = 72 and gap = 8 give 632 / 80 = 7.9, so 7 columns: 7·72 + 6·8 = 552 ≤
            // 624.
            int wardCols = Mathf.Max(1, Mathf.FloorToInt((innerW + gap) / (tile + gap)));
            var scrollArea = new Rect(r.x + listPad, listY, innerW, Mathf.Max(40f, listBottom - listY));
            // Rounds up, so 15 hits in 7 columns give 3 rows. With no hits, one row is kept for
            // the message.
            int rows = hits.Count == 0 ? 1 : (hits.Count + wardCols - 1) / wardCols;
            // Content height is at least the viewport height. The content width drops 18·sc to
            // leave room for the vertical scrollbar.
            float contentH = Math.Max(scrollArea.height, rows * (cellH + gap) + 8f);
            _scrollPull = GUI.BeginScrollView(scrollArea, _scrollPull, new Rect(0f, 0f, scrollArea.width - 18f * sc, contentH));
            if (hits.Count == 0)
            {
                // The message depends on _linkCount: with no linked wardrobe it says items stay
                // with the player; otherwise it says the search has no matches.
                GamePanelSkin.Label(new Rect(8f, 8f, scrollArea.width - 30f, 48f * sc),
                    _linkCount <= 0 ? "Brak szafy w zasięgu kolektora – przedmioty zostają przy Tobie." : "Brak wyników.", _body);
            }
            else
            {
                for (int i = 0; i < hits.Count; i++)
                {
                    int col = i % wardCols;
                    int row = i / wardCols;
                    // Tile rects are relative to the scroll view's content origin, not to the
                    // panel.
                    var tr = new Rect(col * (tile + gap), row * (cellH + gap), tile, cellH);
                    DrawTile(tr, hits[i], sc);
                }
            }
            GUI.EndScrollView();
            float takeY = r.yMax - takeH - footerH;
            // The footer shows _status after a take or error; while it is empty, it shows the
            // short hint.
            GamePanelSkin.Label(new Rect(r.x, r.yMax - footerH, r.width, footerH), string.IsNullOrEmpty(_status) ? MagiaSzafaCollectorTakeBarRules.ShortHint() : _status, _small);
            if (_hasSel)
                DrawTakePanel(new Rect(r.x, takeY, r.width, takeH - 4f * sc), linked, sc);
        }
        catch (Exception e)
        {
            MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + "." + nameof(OnGUI), e);
        }
    }

    /// <summary>
    /// Clamps _qty to 1..max on every frame, where max is the picked item's Total (at least 1). A
    /// quantity left over from an earlier pick therefore never exceeds the current total. The text
    /// field, slider and "Maks" button all write _qty and keep _qtyText in step, except that typed
    /// text is kept as typed.
    /// </summary>
    static void DrawTakePanel(Rect r, List<MagiaSzafaPiece> linked, float sc)
    {
        MagiaPasChrome.Card(r, sc);
        string name = (string.IsNullOrEmpty(_sel.DisplayName) ? _sel.Prefab : _sel.DisplayName) + "  ×" + _sel.Total;
        int max = Math.Max(1, _sel.Total);
        if (_qty < 1) _qty = 1;
        if (_qty > max) _qty = max;
        float btnH = MagiaPasChrome.ButtonHeight(_body, sc, 30f * sc);
        float takeW = MagiaPasChrome.ButtonWidth("Weź", _body, sc, 70f * sc);
        float maxW = MagiaPasChrome.ButtonWidth("Maks", _body, sc, 70f * sc);
        float cancelW = MagiaPasChrome.ButtonWidth("Anuluj", _body, sc, 88f * sc);
        float nameW = 120f * sc;
        // The name width is the measured text plus 8·sc of padding. It stays at 120·sc when _body
        // is null or measuring throws.
        try { if (_body != null) nameW = _body.CalcSize(new GUIContent(name)).x + 8f * sc; }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".TakeNameW", e); }
        float qtyInputW = 56f * sc;
        // Lays out one row and returns rects with X, Y, W and H for the name, quantity field,
        // slider and the three buttons.
        MagiaSzafaCollectorTakeBarRules.LayoutSingleRow(r.x, r.y, r.width, r.height, sc,
            nameW, qtyInputW, takeW, maxW, cancelW, btnH,
            out var nr, out var qf, out var sl, out var bTake, out var bMax, out var bCan);
        var nameSt = new GUIStyle(_body) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        try
        {
            // A name too wide for its rect is redrawn in the smaller style, and it is clipped
            // either way.
            if (nameSt.CalcSize(new GUIContent(name)).x > nr.W && _small != null)
                nameSt = new GUIStyle(_small) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".NameFit", e); }
        GamePanelSkin.Label(new Rect(nr.X, nr.Y, nr.W, nr.H), name, nameSt);
        var qtyBox = new GUIStyle(GUI.skin.textField)
        {
            fontSize = Mathf.Max(16, Mathf.RoundToInt(20f * sc)),
            font = GamePanelSkin.BodyFont,
            alignment = TextAnchor.MiddleCenter
        };
        GUI.SetNextControlName("MagiaKolektorQty");
        string nextQty = GUI.TextField(new Rect(qf.X, qf.Y, qf.W, qf.H), _qtyText ?? "1", 6, qtyBox);
        MagiaTextEntry.Mark("MagiaKolektorQty");
        if (nextQty != _qtyText)
        {
            _qtyText = nextQty;
            // Text that is not a number, or is below 1, leaves _qty unchanged. A larger number is
            // capped, so typing 250 with max 120 sets _qty to 120 while the field still shows 250.
            if (int.TryParse(nextQty, out int v) && v >= 1) _qty = Math.Min(v, max);
        }
        int dragMax = Math.Max(1, max);
        // The slider returns a float that is rounded to an int. Only a changed value rewrites _qty
        // and the text, so a quantity typed this frame survives the slider call.
        int sliderQty = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(sl.X, sl.Y, sl.W, sl.H), _qty, 1, dragMax));
        if (sliderQty != _qty) { _qty = Math.Max(1, Math.Min(max, sliderQty)); _qtyText = _qty.ToString(); }
        // The "Weź" button is not drawn while a take chain runs, so a second chain cannot start
        // alongside the first.
        if (!_busy && MagiaPasChrome.Button(new Rect(bTake.X, bTake.Y, bTake.W, bTake.H), "Weź", _body, sc)) TakeSelected(linked);
        if (MagiaPasChrome.Button(new Rect(bMax.X, bMax.Y, bMax.W, bMax.H), "Maks", _body, sc)) { _qty = max; _qtyText = _qty.ToString(); }
        // Clearing _hasSel hides this panel from the next frame, because OnGUI draws it only while
        // a pick exists.
        if (MagiaPasChrome.Button(new Rect(bCan.X, bCan.Y, bCan.W, bCan.H), "Anuluj", _body, sc)) { _hasSel = false; _status = ""; }
    }

    static void DrawTile(Rect tr, MagiaSzafaRules.SearchHit h, float sc)
    {
        // A tile is highlighted when both prefab and payload match the pick, with a null payload
        // treated as empty, using ordinal comparison.
        bool picked = _hasSel && h.Prefab == _sel.Prefab && string.Equals(h.Payload ?? "", _sel.Payload ?? "", StringComparison.Ordinal);
        MagiaPasChrome.DrawRuneStyleTile(tr, sc, picked);
        string cnt = MagiaSzafaRules.FormatCountShort(h.Total);
        float labH = (_count != null) ? _count.fontSize : MagiaBeltLayout.PasRuneLabelFontSize(sc);
        float measured = 0f;
        try
        {
            // Measures the count label at the tile width minus padding (at least 8), using "99"
            // when the text is null. On failure the measured value stays 0 for
            // CollectorIconCountRects.
            if (_count != null) measured = _count.CalcHeight(new GUIContent(cnt ?? "99"), Mathf.Max(8f, tr.width - 4f * sc));
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".CountCalcH", e); measured = 0f; }
        MagiaBeltLayout.CollectorIconCountRects(tr, sc, labH, measured, out Rect ico, out Rect cr);
        DrawIcon(ico, h.Prefab, h.Total);
        GamePanelSkin.Label(cr, cnt, _count);
        // An invisible button over the whole tile makes the pick. It is ignored while busy or when
        // the tile's Total is 0, and a new pick resets the quantity to 1.
        if (!_busy && h.Total > 0 && GUI.Button(tr, GUIContent.none, GUIStyle.none))
        {
            _sel = h;
            _hasSel = true;
            _qty = 1;
            _qtyText = "1";
            _status = "";
        }
    }

    /// <summary>
    /// The requested amount is _qty clamped to the picked Total. Step then runs asynchronously:
    /// each call finds the first current hit with the same prefab and payload, requests at most one
    /// stack from it, and on the network reply delivers the items and calls itself again. For
    /// example, asking for 250 of an item stacking to 100 from one slot holding 250 runs three
    /// steps of 100, 100 and 50.
    /// </summary>
    static void TakeSelected(List<MagiaSzafaPiece> linked)
    {
        if (_busy || !_hasSel || linked == null || string.IsNullOrEmpty(_sel.Prefab)) return;
        int ask = Math.Max(1, _qty);
        if (ask > _sel.Total) ask = _sel.Total;
        _busy = true;
        int left = ask;
        int moved = 0;
        // Caps the chain at 64 steps, because guard-- is a post-decrement checked against 0.
        int guard = 64;
        var prefab = _sel.Prefab;
        var payload = _sel.Payload;

        // Clears _busy, forces fresh hits and reports moved against asked. It then picks the same
        // prefab and payload again if any remain, so the player can take more without clicking the
        // tile again. Otherwise the pick is cleared.
        void FinishSelection()
        {
            _busy = false;
            Invalidate();
            _status = MagiaSzafaRules.PartialTakeMessage(moved, ask);
            _user?.Message(MessageHud.MessageType.Center, _status);
            var hits = MagiaSzafaRules.AggregateByPrefab(CurrentHits(linked));
            _hasSel = false;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].Prefab == prefab && string.Equals(hits[i].Payload ?? "", payload ?? "", StringComparison.Ordinal) && hits[i].Total > 0)
                {
                    _sel = hits[i];
                    _hasSel = true;
                    _qty = 1;
                    _qtyText = "1";
                    break;
                }
            }
        }

        void Step()
        {
            try
            {
                if (left <= 0 || guard-- <= 0)
                {
                    FinishSelection();
                    return;
                }
                MagiaSzafaRules.SearchHit next = default;
                bool found = false;
                // Searches the same query-filtered list that the grid shows, taking the first slot
                // that still holds the item.
                var hitsNow = CurrentHits(linked);
                for (int i = 0; i < hitsNow.Count; i++)
                {
                    var x = hitsNow[i];
                    if (x.Prefab != prefab || x.Total <= 0) continue;
                    if (!string.Equals(x.Payload ?? "", payload ?? "", StringComparison.Ordinal)) continue;
                    next = x;
                    found = true;
                    break;
                }
                // WardrobeId indexes linked because CurrentHits assigns each view's Id as its
                // position in that list. An index outside it ends the chain.
                if (!found || next.WardrobeId < 0 || next.WardrobeId >= linked.Count)
                {
                    FinishSelection();
                    return;
                }
                var piece = linked[next.WardrobeId];
                if (piece == null)
                {
                    FinishSelection();
                    return;
                }
                int maxStack = MaxStackOf(next.Prefab);
                int invBefore = EstimateInvRoom(_user, next.Prefab, maxStack);
                // The request is the smallest of one stack, the amount left and the slot's Total,
                // then clamped to the estimated room. For example, left 250, stack 100, slot 60
                // and room 40 give 40.
                int ask2 = MagiaSzafaOpJournalRules.ClampAskToRoom(Math.Min(Math.Min(maxStack, left), next.Total), invBefore);
                if (ask2 <= 0)
                {
                    _status = "Brak miejsca w ekwipunku.";
                    FinishSelection();
                    return;
                }
                // The callback receives the request id and the amount the container accepted. left
                // drops by the accepted amount and moved rises by what was actually delivered, and
                // ConfirmTake reports that delivered count back under the same id. A short or zero
                // delivery ends the chain; a full one starts the next Step.
                MagiaSzafaNet.RequestTake(piece, next.CellIndex, next.Prefab, ask2, payload, delegate(long reqId, int accepted)
                {
                    try
                    {
                        if (accepted > 0)
                        {
                            int deliveredTake = GiveToInvPartial(_user, next.Prefab, accepted);
                            try { MagiaSzafaNet.ConfirmTake(piece, reqId, deliveredTake); }
                            catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".ConfirmTake", e); }
                            moved += deliveredTake;
                            left -= accepted;
                            if (deliveredTake < accepted || deliveredTake == 0)
                                FinishSelection();
                            else
                                Step();
                        }
                        else
                            FinishSelection();
                    }
                    catch (Exception e)
                    {
                        MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".TakeSel", e);
                        FinishSelection();
                    }
                });
            }
            catch (Exception e)
            {
                MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".TakeStep", e);
                FinishSelection();
            }
        }

        Step();
    }

    /// <summary>
    /// Adds the free space in existing stacks of this prefab to a count of empty grid cells, then
    /// combines the two with maxStack through FreeStackRoom. Any failure counts as zero room, which
    /// makes Step stop with the no-room message.
    /// </summary>
    static int EstimateInvRoom(Humanoid user, string prefab, int maxStack)
    {
        if (user == null || string.IsNullOrEmpty(prefab)) return 0;
        try
        {
            var inv = user.GetInventory();
            if (inv == null) return 0;
            if (maxStack < 1) maxStack = 1;
            int stackRoom = 0;
            try { stackRoom = inv.FindFreeStackSpace(prefab, 0f); }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".Estimate#stack", e); stackRoom = 0; }
            int emptyCells = 0;
            try
            {
                int w = inv.GetWidth(), hght = inv.GetHeight();
                for (int y = 0; y < hght; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (inv.GetItemAt(x, y) == null) emptyCells++;
                    }
            }
            catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".Estimate#empty", e); emptyCells = 0; }
            return MagiaSzafaOpJournalRules.FreeStackRoom(stackRoom, emptyCells, maxStack);
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".EstimateInvRoom", e); return 0; }
    }

    /// <summary>
    /// Adds clones of the prefab's item data in chunks of at most one stack until AddItem refuses
    /// one. For example, 250 of an item stacking to 100 goes as 100, 100 and 50; if the third add
    /// fails, 200 are delivered and 50 are left. ShouldDropRemainder_NEW then decides whether that
    /// remainder goes to the ground. The return value counts items in the inventory and on the
    /// ground together.
    /// </summary>
    static int GiveToInvPartial(Humanoid user, string prefab, int count)
    {
        if (user == null || count <= 0) return 0;
        int delivered = 0;
        int left = count;
        try
        {
            var go = PrefabManager.Instance.GetPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return 0;
            var inv = user.GetInventory();
            int stackMax = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            if (inv != null)
            {
                while (left > 0)
                {
                    int chunk = left < stackMax ? left : stackMax;
                    var slice = drop.m_itemData.Clone();
                    slice.m_stack = chunk;
                    if (!inv.AddItem(slice)) break;
                    delivered += chunk;
                    left -= chunk;
                }
            }
            if (left > 0 && MagiaGiveOverflowRules809.ShouldDropRemainder_NEW(count, delivered))
            {
                // The drop point is 0.4 units in front of the player and 0.2 units up.
                var pos = user.transform.position + user.transform.forward * 0.4f + Vector3.up * 0.2f;
                while (left > 0)
                {
                    int chunk = left < stackMax ? left : stackMax;
                    var slice = drop.m_itemData.Clone();
                    // Setting m_dropPrefab on each slice tells DropItem which world object to
                    // spawn for it.
                    slice.m_dropPrefab = go;
                    slice.m_stack = chunk;
                    // Stops at the first failed drop, and that chunk and any after it are not
                    // counted as delivered.
                    if (ItemDrop.DropItem(slice, chunk, pos, Quaternion.identity) == null)
                    {
                        MagiaRunicznaPlugin.Log?.LogWarning("Kolektor809: DropItem failed prefab=" + prefab + " n=" + chunk);
                        break;
                    }
                    MagiaRunicznaPlugin.Log?.LogInfo("Kolektor809: overflow → ground prefab=" + prefab + " ×" + chunk);
                    delivered += chunk;
                    left -= chunk;
                }
            }
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".GivePartial", e); }
        return delivered;
    }

    /// <summary>
    /// The unfiltered hits are rebuilt at most every 0.4 s of unscaled time, and the query filter
    /// runs on every call. Each non-null wardrobe with readable cells becomes a view whose Id is
    /// its index in linked, which TakeSelected relies on. DistSq is also set to that index.
    /// </summary>
    static List<MagiaSzafaRules.SearchHit> CurrentHits(List<MagiaSzafaPiece> linked)
    {
        float now = Time.unscaledTime;
        if (_hitsCache != null && now - _hitsAt < 0.4f)
            return MagiaSzafaRules.FilterSearchHits(_hitsCache, _query);
        var views = new List<MagiaSzafaRules.WardrobeView>();
        var prettyByPrefab = new Dictionary<string, string>(System.StringComparer.Ordinal);
        if (linked != null)
        {
            for (int i = 0; i < linked.Count; i++)
            {
                var piece = linked[i];
                if (piece == null) continue;
                var cells = piece.ReadCellsPublic();
                if (cells == null) continue;
                views.Add(new MagiaSzafaRules.WardrobeView { Id = i, DistSq = i, Cells = cells });
                for (int c = 0; c < cells.Length; c++)
                {
                    var slots = cells[c].Slots;
                    if (slots == null) continue;
                    for (int s = 0; s < slots.Length; s++)
                    {
                        var pfb = slots[s].Prefab;
                        // Each distinct prefab is localized only once per rebuild, even when it
                        // appears in many slots.
                        if (!string.IsNullOrEmpty(pfb) && !prettyByPrefab.ContainsKey(pfb)) prettyByPrefab[pfb] = LocalName(pfb);
                    }
                }
            }
        }
        _hitsCache = MagiaSzafaRules.BuildSearchHits(views, prettyByPrefab);
        _hitsAt = now;
        return MagiaSzafaRules.FilterSearchHits(_hitsCache, _query);
    }

    /// <summary>
    /// Returns 100 when the prefab or its item data cannot be found or the lookup throws. A real
    /// value is never below 1.
    /// </summary>
    static int MaxStackOf(string prefab)
    {
        int max = 100;
        try
        {
            var go = PrefabManager.Instance.GetPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared != null) max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".maxStack", e); max = 100; }
        return max;
    }

    /// <summary>
    /// The sprite may be one region of a shared texture, so its pixel rect is turned into 0..1
    /// texture coordinates. Empty entries are drawn grey and faded, and GUI.color is restored
    /// afterwards.
    /// </summary>
    static void DrawIcon(Rect r, string prefab, int count)
    {
        var sprite = IconOf(prefab);
        if (sprite == null || sprite.texture == null) return;
        var tr = sprite.textureRect;
        var uv = new Rect(tr.x / sprite.texture.width, tr.y / sprite.texture.height,
            tr.width / sprite.texture.width, tr.height / sprite.texture.height);
        var prev = GUI.color;
        if (count <= 0) GUI.color = new Color(0.45f, 0.45f, 0.45f, 0.55f);
        GUI.DrawTextureWithTexCoords(r, sprite.texture, uv);
        GUI.color = prev;
    }

    static Sprite IconOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
        try
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.GetIcon() : null;
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".IconOf", e); return null; }
    }

    /// <summary>
    /// Falls back to the raw prefab name, or an empty string for null, when the item or the
    /// localization service is missing.
    /// </summary>
    static string LocalName(string prefab)
    {
        try
        {
            var go = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && Localization.instance != null) return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }
        catch (Exception e) { MagiaLog.Site(nameof(MagiaSzafaCollectorHud) + ".LocalName", e); }
        return prefab ?? "";
    }

    /// <summary>
    /// Font sizes scale with sc but have minimums, so at sc = 0.75 the sizes come out as head 28,
    /// body 20 and small 18. Styles are rebuilt only when the head size changes, for example after
    /// a resolution change, because only the head size is compared.
    /// </summary>
    static void EnsureSkin()
    {
        float sc = GamePanelSkin.Scale(Screen.width, Screen.height);
        GamePanelSkin.Ensure();
        int headSize = Mathf.Max(28, Mathf.RoundToInt(32f * sc));
        int bodySize = Mathf.Max(20, Mathf.RoundToInt(20f * sc));
        int smallSize = Mathf.Max(18, Mathf.RoundToInt(18f * sc));
        int countSize = Mathf.Max(bodySize, Mathf.RoundToInt(MagiaBeltLayout.PasRuneLabelFontSize(sc)));
        if (_skin && _head != null && _head.fontSize == headSize) return;
        _skin = true;
        _head = new GUIStyle(GUI.skin.label) { fontSize = headSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = false };
        _head.normal.textColor = GamePanelSkin.Head;
        if (GamePanelSkin.TitleFont != null) _head.font = GamePanelSkin.TitleFont;
        _body = new GUIStyle(GUI.skin.label) { fontSize = bodySize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _body.normal.textColor = GamePanelSkin.ButtonText;
        if (GamePanelSkin.BodyFont != null) _body.font = GamePanelSkin.BodyFont;
        _small = new GUIStyle(GUI.skin.label) { fontSize = smallSize, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
        _small.normal.textColor = GamePanelSkin.Text;
        if (GamePanelSkin.BodyFont != null) _small.font = GamePanelSkin.BodyFont;
        _count = new GUIStyle(GUI.skin.label)
        {
            fontSize = countSize,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.LowerCenter
        };
        _count.normal.textColor = new Color(1f, 0.98f, 0.92f, 1f);
        if (GamePanelSkin.BodyFont != null) _count.font = GamePanelSkin.BodyFont;
    }

    static MagiaSzafaCollectorPiece _col;
    static Player _user;
    static bool _show;
    static string _query = "", _status = "";
    static int _qty = 1; static string _qtyText = "1";
    static Vector2 _scrollPull;
    static GUIStyle _head, _body, _small, _count;
    static bool _skin, _busy;
    static int _openedFrame;
    /// <summary>
    /// Unfiltered hits from the last rebuild; null forces CurrentHits to rebuild on its next call.
    /// </summary>
    static List<MagiaSzafaRules.SearchHit> _hitsCache;
    /// <summary>
    /// Unscaled time of the last rebuild, compared against the 0.4 s window.
    /// </summary>
    static float _hitsAt;
    static int _linkCount;
    /// <summary>
    /// Unscaled time after which OnGUI asks the collector again for its linked wardrobes.
    /// </summary>
    static float _linkAt;
    static float _nearestCache;
    static List<MagiaSzafaPiece> _linkedCache;
    static GUIStyle _titleSt857;
    static GUIStyle _titleSrc857;
    static bool _openedInv;
    /// <summary>
    /// Holds meaningful data only while _hasSel is true; DrawTile, DrawTakePanel and TakeSelected
    /// all check the flag before using it.
    /// </summary>
    static MagiaSzafaRules.SearchHit _sel;
    static bool _hasSel;
}
