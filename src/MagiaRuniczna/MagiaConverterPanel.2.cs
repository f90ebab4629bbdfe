/*
 * Draws an IMGUI window beside the open inventory while a converter container is open. It shows
 * the points counted from the grid contents, the remainder and output counts read from the piece's
 * ZDO, a process button and two output slots. Ensure creates a single persistent instance, and
 * Awake hands DrawGui to MagiaGuiGate with a predicate built on MagiaConverterPatches.OpenPiece.
 * Every Draw reads the piece state afresh and keeps nothing between frames except cached styles.
 * Clicks are passed to MagiaConverterProcess.Request and RequestTake.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Okienko obok otwartego ekwipunku: najpierw przeliczona zawartość siatki,
    // potem wynik. Czysta prezentacja: działanie idzie przez MagiaConverterProcess.
    internal sealed class MagiaConverterPanel : MonoBehaviour
    {
        /// <summary>
        /// Single instance checked by Ensure, so repeated calls from the inventory postfix create
        /// at most one panel object.
        /// </summary>
        private static MagiaConverterPanel s_inst;
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners, reused by ScreenRect so no array is
        /// allocated each frame.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// Starts at -1 so it cannot match a real scale; the styles are built on the first Styles
        /// call.
        /// </summary>
        private float _sc = -1f;
        private GUIStyle _title, _head, _text, _btn, _hint, _stack;

        /// <summary>
        /// Called from MagiaConverterPatches.GuiPostfix while the converter is shown; does nothing
        /// once an instance exists or in headless smoke tests.
        /// </summary>
        internal static void Ensure()
        {
            if (s_inst != null || MagiaSmokeTest.Headless) return;
            var go = new GameObject("MagiaConverterPanel");
            // Keeps the panel alive across scene loads, so s_inst stays usable instead of being
            // recreated after each load.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaConverterPanel>();
        }

        private void Awake()
        {
            // The predicate is true only while the inventory shows a converter container, and
            // DrawGui is the callback given with it.
            MagiaGuiGate.Attach(gameObject, "Przetwornik",
                () => MagiaConverterPatches.OpenPiece() != null, DrawGui);
        }

        // Przeliczenie punktów jest w MagiaConverterPoints.
        internal static void Sum(long storedRemainder, long points, int perEssence,
            out long essence, out long remainder)
            => MagiaConverterPoints.Convert(storedRemainder, points, perEssence,
                out essence, out remainder);

        /// <summary>
        /// Slot size in unscaled pixels; Draw multiplies it by the scale, so 64 becomes 96 at sc
        /// 1.5.
        /// </summary>
        internal const float SlotPx = 64f;
        internal const string ButtonText = "Przetwórz";
        internal const string BusyText = "Przetwarzanie…";
        internal const string EmptyText = "Włóż coś, co ma punkty";
        internal const string OutHead = "Wynik";
        internal const string OutHintEmpty = "Pusto";
        internal const string OutHintTake = "Kliknij – zabierz";
        /// <summary>
        /// Counts finished Draw calls; it is incremented only at the very end, so a frame that
        /// returned early or threw is not counted.
        /// </summary>
        internal static int Drawn;
        internal const string HintText =
            "Włóż przedmioty z punktami. Przycisk „Przetwórz” albo dźwignia (E). " +
            "Esencja pojawia się w Wyniku – zabierz stamtąd.";

        /// <summary>
        /// Example: points 250 and essence 2 give "W siatce: 250 pkt → 2 Esencji".
        /// </summary>
        internal static string PointsLine(long points, long essence)
            => "W siatce: " + points + " pkt → " + essence + " Esencji";

        /// <summary>
        /// Shows the rate after ClampPerEssence, so the text reflects the clamped value rather than
        /// the raw config value.
        /// </summary>
        internal static string RestLine(long rest, int perEssence)
            => "Reszta z poprzednich razy: " + rest + " pkt · "
               + MagiaConverterPoints.ClampPerEssence(perEssence) + " pkt = 1 Esencja";

        private void Styles(float sc)
        {
            // Rebuilds the styles only on the first call or when the scale changes by 0.001 or
            // more; GUI.skin is only usable inside OnGUI, so this must run from the draw callback.
            if (_title != null && Mathf.Abs(sc - _sc) < 0.001f) return;
            _sc = sc;
            _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _head = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true };
            _text = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = true };
            _hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _btn = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _stack = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, wordWrap = false };
            GamePanelSkin.Apply(_title, 32f * sc, GamePanelSkin.Head, bold: true);
            GamePanelSkin.Apply(_head, 20f * sc, GamePanelSkin.Text, accent: true);
            GamePanelSkin.Apply(_text, 18f * sc, GamePanelSkin.Text);
            GamePanelSkin.Apply(_hint, 18f * sc, GamePanelSkin.Text);
            GamePanelSkin.Apply(_btn, 20f * sc, GamePanelSkin.ButtonText, accent: true);
            GamePanelSkin.Apply(_stack, 18f * sc, GamePanelSkin.Text, bold: true);
        }

        /// <summary>
        /// Converts a UI RectTransform into an IMGUI screen rect: corner 0 is bottom-left and
        /// corner 2 is top-right. The y axis is flipped because IMGUI counts from the top.
        /// </summary>
        private static bool ScreenRect(RectTransform rt, out Rect r)
        {
            r = default;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            rt.GetWorldCorners(s_corners);
            var canvas = rt.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (canvas != null)
            {
                canvas = canvas.rootCanvas;
                // Overlay canvases need a null camera for WorldToScreenPoint; other modes use the
                // root canvas's world camera.
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay) cam = canvas.worldCamera;
            }
            var bl = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
            var tr = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
            // Example: bl (100,200), tr (500,700), Screen.height 1080 give x 100..500 and y
            // 380..880.
            r = Rect.MinMaxRect(bl.x, Screen.height - tr.y, tr.x, Screen.height - bl.y);
            // Returns false for inactive or collapsed rects, so Draw falls back to its fixed
            // position.
            return r.width > 1f && r.height > 1f;
        }

        // Ikona esencji z bazy obiektów.
        private static Sprite s_essIcon;
        /// <summary>
        /// One-shot flag: if ObjectDB is not ready on the first lookup, the null icon is kept and
        /// the lookup is never retried.
        /// </summary>
        private static bool s_essTried;

        private static Sprite EssenceIcon()
        {
            if (s_essTried) return s_essIcon;
            s_essTried = true;
            try
            {
                var p = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja")
                    : null;
                var drop = p != null ? p.GetComponent<ItemDrop>() : null;
                s_essIcon = drop != null ? drop.m_itemData.GetIcon() : null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPanel.Icon", e); }
            return s_essIcon;
        }

        /// <summary>
        /// Logs any exception from Draw so a failing frame does not escape into the GUI gate.
        /// </summary>
        private void DrawGui()
        {
            try { Draw(); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPanel.Draw", e); }
        }

        private void Draw()
        {
            var piece = MagiaConverterPatches.OpenPiece();
            // Nothing is drawn without an open converter piece that has a container.
            if (piece == null || piece.Container == null) return;
            var sc = GamePanelSkin.Scale(Screen.width, Screen.height);
            Styles(sc);
            // A lower depth draws on top of OnGUI scripts that use a higher depth.
            GUI.depth = -900;

            float M = 10f * sc, P = 10f * sc, w = 440f * sc;
            Rect ir;
            float ix, iy;
            var g = InventoryGui.instance;
            // Places the window to the right of the inventory's container panel; if that rect is
            // unavailable, it goes just right of screen centre and 12% down.
            if (g != null && ScreenRect(g.m_container, out ir))
            {
                ix = ir.xMax + 20f * sc + M;
                iy = ir.y;
            }
            else
            {
                ix = Screen.width * 0.5f + 20f * sc;
                iy = Screen.height * 0.12f;
            }
            // Clamps to the right edge. Example: width 1920, sc 1, ix 1600 gives 1600+440+10 >
            // 1920, so ix becomes 1470.
            if (ix + w + M > Screen.width) ix = Screen.width - w - M;

            // Punkty liczone z zawartości siatki, reszta i wynik z ZDO.
            long points = 0L;
            // Sums the points of each stack from the per-piece value and the stack size; an empty
            // grid stays at 0.
            if (piece.Container.GetInventory() is { } inv)
                foreach (var it in inv.GetAllItems())
                    points += MagiaConverterPoints.StackPoints(MagiaConverterFilter.PointsPerPiece(it), it.m_stack);
            long stored = 0L;
            bool busy = false;
            int outE = 0, outC = 0;
            try
            {
                // Reads the ZDO only through a valid net view; otherwise stored, outE and outC
                // stay 0.
                var zdo = piece.Nview != null && piece.Nview.IsValid() ? piece.Nview.GetZDO() : null;
                if (zdo != null)
                {
                    stored = zdo.GetLong("mr_prz_reszta", 0L);
                    outE = MagiaConverterProcess.OutOf(zdo, 0);
                    outC = MagiaConverterProcess.OutOf(zdo, 1);
                }
                // Busy is queried even without a ZDO, and a throw leaves it false.
                busy = MagiaConverterProcess.Working(piece.Nview);
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPanel.Zdo", e); }

            int per = MagiaConverterConfig.PerEssence;
            // Only the essence count is shown; the new remainder is discarded here.
            Sum(stored, points, per, out var essence, out _);
            // Text width inside both margins and paddings: 440 − 20 − 20 = 400 at sc 1.
            float tw = w - 2f * M - 2f * P;

            string rule = MagiaConverterPoints.AcceptRule(
                MagiaConverterConfig.GearPerQuality, MagiaConverterConfig.Food, per);
            float titleH = 30f * sc;
            // All heights are measured before drawing, because the window background needs the
            // total height first.
            float headH = _head.CalcHeight(new GUIContent(PointsLine(points, essence)), tw);
            float restH = _text.CalcHeight(new GUIContent(RestLine(stored, per)), tw);
            float ruleH = _text.CalcHeight(new GUIContent(rule), tw);
            float barH = 45f * sc;
            float hintH = _hint.CalcHeight(new GUIContent(HintText), tw) + 2f * P;
            float innerH = P + headH + 4f * sc + restH + 10f * sc + ruleH + P;
            float S = SlotPx * sc;
            float gap = 10f * sc;
            float outH = _head.CalcHeight(new GUIContent(OutHead), tw);
            float outBlockH = P + outH + 4f * sc + S + P;
            float totalH = M + titleH + gap + innerH + gap + barH + gap + outBlockH + gap + hintH + M;
            // Moves the window up if it would overflow the bottom, but never above the top margin
            // M, even when the window is taller than the screen.
            if (iy + totalH + M > Screen.height) iy = Mathf.Max(M, Screen.height - totalH - M);

            var win = new Rect(ix, iy, w, totalH);
            GamePanelSkin.Window(win, sc);
            float wy = win.y + M;
            GamePanelSkin.Label(new Rect(win.x + M, wy, w - 2f * M, titleH), "Przetwornik esencji", _title);
            wy += titleH + gap;

            var inner = new Rect(win.x + M, wy, w - 2f * M, innerH);
            GamePanelSkin.Dark(inner, sc);
            float cy = inner.y + P;
            float lx = inner.x + P;
            GamePanelSkin.Label(new Rect(lx, cy, tw, headH), PointsLine(points, essence),
                points > 0L ? GamePanelSkin.AccentOf(_head) : _head);
            cy += headH + 4f * sc;
            GamePanelSkin.Label(new Rect(lx, cy, tw, restH), RestLine(stored, per), _text);
            cy += restH + gap;
            GamePanelSkin.Label(new Rect(lx, cy, tw, ruleH), rule, _text);
            wy += innerH + gap;

            var btn = new Rect(win.x + M, wy, w - 2f * M, barH);
            // The button is live only when nothing is processing and the grid has points.
            bool enabled = !busy && points > 0L;
            // GUI.enabled is saved and restored at the end of this block so the output slots drawn
            // afterwards are not greyed out.
            var old = GUI.enabled;
            GUI.enabled = enabled;
            if (GamePanelSkin.Button(btn,
                    busy ? BusyText
                    : points > 0L ? "Przetwórz (" + essence + " Esencji)" : EmptyText,
                    _btn, sc) && enabled)
            {
                // Hides the inventory before requesting processing; a failure to hide is logged
                // and the request still goes out.
                try { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }
                catch (Exception e) { MagiaLog.Site("MagiaConverterPanel.Hide", e); }
                MagiaConverterProcess.Request(piece);
            }
            GUI.enabled = old;
            wy += barH + gap;

            // Wyjście: dwie szufladki wyniku.
            var outBox = new Rect(win.x + M, wy, w - 2f * M, outBlockH);
            GamePanelSkin.Dark(outBox, sc);
            float ox = outBox.x + P, oy = outBox.y + P;
            GamePanelSkin.Label(new Rect(ox, oy, tw, outH), OutHead, _head);
            oy += outH + 4f * sc;
            float gapX = 12f * sc;
            // Slot 0 shows the count from OutOf index 0 and slot 1 the count from index 1; each
            // keeps its own index for RequestTake.
            DrawOutSlot(new Rect(ox, oy, S, S), piece, 0, outE, sc, busy);
            DrawOutSlot(new Rect(ox + S + gapX, oy, S, S), piece, 1, outC, sc, busy);
            wy += outBlockH + gap;

            var hr = new Rect(win.x + M, wy, w - 2f * M, hintH);
            GamePanelSkin.Dark(hr, sc);
            GamePanelSkin.Label(new Rect(hr.x + P, hr.y + P, hr.width - 2f * P, hr.height - 2f * P),
                HintText, _hint);
            Drawn++;
        }

        // Szufladka wyniku w tym samym stylu co siatka. Ikona, liczba i
        // klik, który prosi o zabranie przez MagiaConverterProcess.RequestTake.
        private void DrawOutSlot(Rect box, MagiaConverterPiece piece, int slot, int amount,
            float sc, bool busy)
        {
            GamePanelSkin.Dark(box, sc);
            // The icon is looked up only for a non-empty slot, so an empty slot shows just its
            // label.
            var icon = amount > 0 ? EssenceIcon() : null;
            if (icon != null && icon.texture != null)
            {
                float pad = 4f * sc;
                var ir = new Rect(box.x + pad, box.y + pad, box.width - 2f * pad, box.height - 2f * pad);
                var tr = icon.textureRect;
                // Turns the sprite's pixel rect into normalized texture coordinates so an atlas
                // sprite draws only its own area. Example: rect (64,0,64,64) in a 256×256 texture
                // gives (0.25,0,0.25,0.25).
                var uv = new Rect(tr.x / icon.texture.width, tr.y / icon.texture.height,
                    tr.width / icon.texture.width, tr.height / icon.texture.height);
                GUI.DrawTextureWithTexCoords(ir, icon.texture, uv);
            }
            string num = amount > 0 ? amount.ToString() : OutHintEmpty;
            // A filled slot shows its count in the bottom-right stack style; an empty one shows
            // the empty hint.
            GamePanelSkin.Label(new Rect(box.x + 2f * sc, box.yMax - 22f * sc, box.width - 4f * sc, 20f * sc),
                num, amount > 0 ? _stack : _hint);
            // Taking is blocked while processing so the output cannot change during a run.
            bool canTake = amount > 0 && !busy;
            // Cały kafelek jest przyciskiem.
            if (canTake && GUI.Button(box, GUIContent.none, GUIStyle.none))
                MagiaConverterProcess.RequestTake(piece, slot);
            if (canTake)
            {
                // The hover zone reaches above the tile and 40 units wider; the take hint itself
                // appears below the tile.
                var hov = new Rect(box.x, box.y - 18f * sc, box.width + 40f * sc, 16f * sc);
                if (hov.Contains(Event.current.mousePosition) || box.Contains(Event.current.mousePosition))
                    GamePanelSkin.Label(new Rect(box.x, box.yMax + 2f * sc, 120f * sc, 16f * sc),
                        OutHintTake, _hint);
            }
        }
    }
}
