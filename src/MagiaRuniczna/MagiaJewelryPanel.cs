/*
 * Shows an immediate-mode GUI panel for up to two worn pieces of jewellery, letting the player top
 * up each one's charge by holding a button and switch it on or off. One persistent instance is
 * created by Ensure, and static state tracks whether the panel is open. Open saves the cursor
 * state and frees the cursor, and Close restores it. Update toggles the panel on its key, closes
 * it on death or other close signals, and drives charging every frame while a charge button is
 * held. Drawing runs through the callback registered in Awake. DrawSlot records which item is
 * being charged in _hold and _holdAt, and Update reads them to feed TickCharge, which moves energy
 * into that item.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.744: osobny panel biżuterii — dwa sloty ozdób z runą, paskiem ładowania i przyciskami Doładuj / Włącz.
    /// Klawisz: Amulet → KlawiszPaneluBizuteriiV2 (domyślnie I), None wyłącza skrót.
    /// </summary>
    public class MagiaJewelryPanel : MonoBehaviour
    {
        private static MagiaJewelryPanel s_inst;
        internal static ConfigEntry<KeyCode> OpenKey;
        private static bool s_open;
        /// <summary>
        /// Starts at -10 so BlocksMenu is false from the first frame until the panel has been
        /// closed once.
        /// </summary>
        private static int s_closedFrame = -10;
        private int _openedFrame;
        private CursorLockMode _prevLock;
        private bool _prevVisible;
        private bool _cursorSaved;
        /// <summary>
        /// Item being charged and the unscaled time of the last frame its charge button reported a
        /// press; null means no charge in progress.
        /// </summary>
        private ItemDrop.ItemData _hold;
        private float _holdAt;
        private GUIStyle _title, _cell, _sub, _small, _btn, _muted;
        private Texture2D _rowBg, _barBg, _barFill, _barOff;
        /// <summary>
        /// Charge added during the current hold, logged and reset by EndCharge.
        /// </summary>
        private float _acc;
        private float _sc = 1f;

        internal static bool IsOpen => s_open;

        /// <summary>
        /// Stays true for the close frame and the one after it: closing on frame 100 still blocks
        /// on frame 101 and stops on 102, so the key press that closed the panel does not also
        /// reach a menu.
        /// </summary>
        public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

        /// <summary>
        /// Binds the key setting once, when the plugin instance exists, and creates the single
        /// persistent object that carries Update and the GUI callback; repeated calls reuse both.
        /// </summary>
        internal static void Ensure()
        {
            if (OpenKey == null && MagiaRunicznaPlugin.Instance != null)
                OpenKey = MagiaRunicznaPlugin.Instance.Config.Bind("Amulet", "KlawiszPaneluBizuteriiV2",
                    KeyCode.I,
                    "0.40.744: panel biżuterii (2 ozdoby). Domyślnie I (wolny; O bywa zajęte). U = Pas. None = wyłączony.");
            if (s_inst != null) return;
            var go = new GameObject("MagiaJewelryPanel");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaJewelryPanel>();
        }

        internal static void Open()
        {
            Ensure();
            if (s_open) return;
            s_open = true;
            s_inst._openedFrame = Time.frameCount;
            // The cursor is captured only when nothing is saved yet, so Close always restores the
            // state from before the panel took the cursor.
            if (!s_inst._cursorSaved) { s_inst._prevLock = Cursor.lockState; s_inst._prevVisible = Cursor.visible; s_inst._cursorSaved = true; }
            GrimuarUI.EnsureCursorFree();
        }

        internal static void Close()
        {
            if (!s_open || s_inst == null) return;
            s_open = false; s_closedFrame = Time.frameCount;
            // Any charge in progress is ended before the cursor is restored, so closing never
            // leaves _hold set.
            s_inst.EndCharge();
            if (!s_inst._cursorSaved) return; s_inst._cursorSaved = false;
            // Restores through ZCursor first; if that throws, the error is logged and Unity's
            // Cursor is set directly to the saved state.
            try { ZCursor.LockState = s_inst._prevLock; if (s_inst._prevVisible) ZCursor.Show(); else ZCursor.Hide(); }
            catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.Cursor", e); Cursor.lockState = s_inst._prevLock; Cursor.visible = s_inst._prevVisible; }
        }

        private void Update()
        {
            try
            {
                Ensure();
                var key = OpenKey != null ? OpenKey.Value : KeyCode.I;
                // The key toggles only when InputFree allows it; KeyCode.None disables the
                // shortcut entirely.
                if (key != KeyCode.None && Input.GetKeyDown(key) && InputFree())
                {
                    if (s_open) {
                        Close();
                    } else
                        Open();
                }

                if (!s_open) return;
                var p = Player.m_localPlayer;
                // While open, the panel closes if there is no live local player, if
                // MagiaPanelClose.Now reports a close for this opening, or if the wear-toggle key
                // is pressed.
                if (p == null || p.IsDead()) { Close(); return; } if (MagiaPanelClose.Now(_openedFrame) || (MagiaAmuletWear.ToggleKey != null && Input.GetKeyDown(MagiaAmuletWear.ToggleKey.Value))) { Close(); return; }
                GrimuarUI.EnsureCursorFree();

                // Charging continues while Holding is true; once the 0.35 s grace has run out and
                // the left button is up, the charge ends.
                if (_hold != null && Holding) TickCharge();
                else if (_hold != null && !Input.GetMouseButton(0)) EndCharge();
            }
            catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.Update", e); }
        }

        private static bool InputFree()
        {
            // Blocks the shortcut outside the game, while typing, and while any listed text, menu,
            // console, inventory, store, chat, large map or enchant panel has focus.
            if (!MagiaHudGate.InGame) return false;
            if (MagiaHotkeyGate.Typing) return false;
            if (TextInput.IsVisible() || Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible())
                return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return false;
            if (MagiaEnchantPanel.IsOpen) return false;
            return true;
        }

        // ===================================================================== CHARGING

        private bool Holding
        {
            // RepeatButton only reports while the pointer is over it, so the hold also counts as
            // held for 0.35 s after the last report or while the left button is down.
            get { return _hold != null && (Time.unscaledTime - _holdAt < 0.35f || Input.GetMouseButton(0)); }
        }

        /// <summary>
        /// Logs the total added in this hold when it is above zero, ends an active station flow,
        /// and clears all hold state; this is safe to call when nothing is held.
        /// </summary>
        private void EndCharge()
        {
            if (_hold != null && _acc > 0f)
                MagiaRunicznaPlugin.Log?.LogInfo("Biżuteria (0.40.744): doładowano o " + _acc.ToString("0.#") + " Y");
            if (_hold != null && MagiaStationFlow.On)
                MagiaStationFlow.End();
            _hold = null;
            _holdAt = 0f;
            _acc = 0f;
        }

        private void TickCharge()
        {
            var p = Player.m_localPlayer;
            // The charge stops if the held item is no longer an amulet or has left the player's
            // inventory.
            if (p == null || _hold == null || !MagiaAmulet.IsAmulet(_hold)) { EndCharge(); return; }
            if (p.GetInventory() == null || !p.GetInventory().ContainsItem(_hold)) { EndCharge(); return; }
            float cap = MagiaAmulet.CapacityOf(_hold);
            float cur = MagiaAmulet.ChargeOf(_hold);
            float room = cap - cur;
            // Treats the item as full when less than 0.0005 of capacity remains, the same
            // tolerance the slot uses for its full state.
            if (room <= 0.0005f) { EndCharge(); return; }
            float add;
            // With a station flow active, the step is sized by MagiaFlowChargeStep and granted by
            // the flow. Otherwise the step is capped by the room left and by the player's
            // available energy, and it is paid from that energy.
            if (MagiaStationFlow.On)
            {
                float want = MagiaFlowChargeStep.Want(Time.deltaTime, room);
                add = want > 0f ? MagiaStationFlow.Grant(StationFlowRules.Ask(want, 0f)) : 0f;
            }
            else
            {
                add = Mathf.Min(MagiaRuneStationPanel.ChargeStep(Time.deltaTime, float.MaxValue, room), MagiaEnergy.Peek(p));
                if (add > 0f) MagiaEnergy.Pay(p, add, EnergyUse.Station);
            }
            if (add > 0f)
            {
                // Only the amount actually granted or paid is added to the item's charge and to
                // the logged total.
                MagiaAmulet.SetCharge(_hold, cur + add);
                _acc += add;
            }
        }

        /// <summary>
        /// Builds the styles and 1×1 textures lazily on the first call, which happens inside GUI
        /// drawing where GUI.skin is available. It then rescales fonts by k on every call.
        /// </summary>
        private void Styles(float k)
        {
            _sc = k;
            if (_title == null) {
                _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = false };
                _cell = new GUIStyle(GUI.skin.label) { richText = false, wordWrap = false, fontStyle = FontStyle.Bold };
                _sub = new GUIStyle(GUI.skin.label) { richText = false, wordWrap = true, clipping = TextClipping.Overflow };
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, richText = false };
                _btn = new GUIStyle(GUI.skin.button);
                _muted = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, richText = false };
                _rowBg = Tex(new Color(0.12f, 0.11f, 0.09f, 0.92f));
                _barBg = Tex(new Color(0.05f, 0.05f, 0.04f, 0.95f));
                _barFill = Tex(new Color(0.45f, 0.75f, 0.35f, 0.95f));
                _barOff = Tex(new Color(0.35f, 0.28f, 0.22f, 0.9f));
            }
            GamePanelSkin.Apply(_title, 36f * k, GamePanelSkin.Head, true, true);
            GamePanelSkin.Apply(_cell, 20f * k, GamePanelSkin.Text, true, true);
            GamePanelSkin.Apply(_sub, 20f * k, GamePanelSkin.Text, false, true);
            GamePanelSkin.Apply(_small, 18f * k, GamePanelSkin.Text, false, true);
            GamePanelSkin.Apply(_btn, 20f * k, GamePanelSkin.ButtonText, false, true);
            GamePanelSkin.Apply(_muted, 18f * k, GamePanelSkin.Text, false, true);
            // Wrap and clipping are reasserted after Apply so the effect line wraps and the title
            // cell clips whatever Apply set.
            _sub.wordWrap = true;
            _sub.clipping = TextClipping.Overflow;
            _cell.wordWrap = false;
            _cell.clipping = TextClipping.Clip;
            // Font sizes are floored after scaling: at k = 0.5 the title would be 18 and is raised
            // to 28.
            if (_title.fontSize < 28) _title.fontSize = 28;
            if (_cell.fontSize < 20) _cell.fontSize = 20;
            if (_sub.fontSize < 20) _sub.fontSize = 20;
            if (_btn.fontSize < 20) _btn.fontSize = 20;
            if (_small.fontSize < 18) _small.fontSize = 18;
            if (_muted.fontSize < 18) _muted.fontSize = 18;
        }

        private static Texture2D Tex(Color c)
        {
            // A single-pixel texture with no mipmaps; Apply(false, true) uploads it and frees the
            // CPU-side copy.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply(false, true);
            return t;
        }

        // ===================================================================== GUI

        private void Awake() => MagiaGuiGate.Attach(gameObject, "PanelBizuterii", () => s_open, () =>
        {
            // A failed draw is logged and the panel is closed, so the same exception does not
            // repeat on every GUI pass.
            try { Draw(); }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaJewelryPanel.Draw", e);
                Close();
            }
        });

        /// <summary>
        /// Lays out the title, two slots and a footer centred on screen. Occupied slots are taller
        /// than empty ones, so the height is summed from the worn list before any drawing.
        /// </summary>
        private void Draw()
        {
            float k = MagiaUiScaleRules.Panel(Screen.height);
            Styles(k);
            GUI.depth = -1000;
            var equipped = MagiaJewelryEquip.WornList(Player.m_localPlayer);

            float edge = MagiaPasChrome.WideEdgePad(k);
            float vEdge = edge;
            float gap = 12f * k;
            float slotOpen = 160f * k;
            float slotCh = 58f * k;
            float slotColumnH = 0f;
            // Example at k = 1 with one item worn: 160 + (58 + 12) = 230 for the slot column.
            for (int i = 0; i < 2; i++)
                slotColumnH += (equipped.Count > i && equipped[i] != null ? slotOpen : slotCh) + (i > 0 ? gap : 0f);
            float footH = 36f * k;
            // Example: a 1920-wide screen at k = 1 gives min(1056, 800) = 800, plus padding on
            // both sides.
            float w = Mathf.Min(Screen.width * 0.55f, 800f * k) + 2f * edge;
            float titleH = Mathf.Max(40f * k, 36f * k);
            float contentH = titleH + 8f * k + slotColumnH + 6f * k + footH;
            float h = vEdge + contentH + vEdge;
            float x = (Screen.width - w) / 2f;
            float y = (Screen.height - h) / 2f;
            // The centred position and height may be adjusted here to keep the panel above the
            // HUD.
            MagiaHud2PanelRules.FitAboveHud2(Screen.width, Screen.height, 0f, ref y, ref h);

            var panel = new Rect(x, y, w, h);
            MagiaPasChrome.WindowThin(panel, k);
            var content = MagiaPasChrome.ContentRectThin(panel, k);
            MagiaPasChrome.LogContentRectOnce("Bizuteria", panel, content, k);

            string ttl = "Biżuteria runiczna";
            var titleStyle = new GUIStyle(_title) { alignment = TextAnchor.MiddleCenter };
            GamePanelSkin.Label(new Rect(content.x, content.y, content.width, titleH), ttl, titleStyle);
            MagiaPasChrome.DividerH(new Rect(content.x, content.y + titleH, content.width, 8f * k), k);
            float yy = content.y + titleH + 8f * k;
            for (int i = 0; i < 2; i++)
            {
                var it = equipped.Count > i ? equipped[i] : null;
                float rowH = it != null ? slotOpen : slotCh;
                var rr = new Rect(content.x, yy, content.width, rowH);
                DrawSlot(rr, i, it, k);
                yy += rowH + gap;
            }
            // The loop adds a gap after the last slot, which is removed before the footer spacing.
            yy -= gap;
            yy += 6f * k;
            var foot = new Rect(content.x, yy, content.width, footH);
            MagiaPasChrome.Card(foot, k);
            var footLabel = new GUIStyle(_muted) { alignment = TextAnchor.MiddleCenter };
            float stroke = MagiaPasChrome.CardBorderPx(k);
            // The footer label is inset by a fraction of the card border width and kept at least 8
            // px tall.
            GamePanelSkin.Label(
                new Rect(foot.x, foot.y + stroke * 0.35f, foot.width, Mathf.Max(8f, foot.height - stroke * 0.7f)),
                "Esc zamyka · I otwiera", footLabel);
        }

        /// <summary>
        /// An empty slot shows only a placeholder line. A worn item gets an icon on the left, then
        /// title, effect line and charge bar in the middle, and two stacked buttons on the right.
        /// </summary>
        private void DrawSlot(Rect rr, int idx, ItemDrop.ItemData it, float k)
        {
            MagiaPasChrome.Card(rr, k);
            if (it == null)
            {
                GamePanelSkin.Label(
                    new Rect(rr.x + 12f * k, rr.y + (rr.height - 22f * k) / 2f, rr.width - 24f * k, 22f * k),
                    "Slot " + (idx + 1) + " – pusty (załóż ozdobę)", _muted);
                return;
            }

            float pad = 12f * k;
            float iconSize = 64f * k;
            float btnH = MagiaPasChrome.ButtonHeight(_btn, k, 40f * k);
            // The button column is as wide as the widest of the five captions it can show, so it
            // does not shift when the caption changes.
            float btnW = Mathf.Max(new[] {
                MagiaPasChrome.ButtonWidth("Doładuj", _btn, k, 120f * k),
                MagiaPasChrome.ButtonWidth("Wyłącz", _btn, k, 120f * k),
                MagiaPasChrome.ButtonWidth("Ładuję…", _btn, k, 120f * k),
                MagiaPasChrome.ButtonWidth("Pełny", _btn, k, 120f * k),
                MagiaPasChrome.ButtonWidth("Włącz", _btn, k, 120f * k)
            });
            float gapBtn = 8f * k;
            float btnColW = btnW;
            float gapSmall = 14f * k;
            float gapBigR = 12f * k;
            float ix = rr.x + pad;
            float rx = rr.xMax - pad - btnColW;
            float midX = ix + iconSize + gapSmall;
            // The middle column fills the space between icon and buttons but never drops below
            // 80·k.
            float midW = Mathf.Max(80f * k, rx - gapBigR - midX);

            try
            {
                MagiaEnchantIcons.DrawImgui(new Rect(ix, rr.y + (rr.height - iconSize) / 2f, iconSize, iconSize), it);
            }
            catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.Icon", e); }

            int rune = MagiaAmulet.RuneOf(it);
            var def = MagiaEnchantLevels.DefOf(it);
            bool on = MagiaAmuletWear.IsOn(it);
            float cap = MagiaAmulet.CapacityOf(it);
            float cur = MagiaAmulet.ChargeOf(it);
            // Rings are checked first; otherwise KindOf values 3 and 1 pick two names and any
            // other value falls back to the generic one.
            string kind = MagiaAmuletWear.IsRingItem(it) ? "Pierścień" : MagiaAmulet.KindOf(it) == 3 ? "Naszyjnik" : MagiaAmulet.KindOf(it) == 1 ? "Wisior" : "Amulet";
            // Status order: no rune, then switched off, then working if any charge above 0.0005
            // remains, else empty.
            string status = rune < 0 ? "bez runy" : (!on ? "wyłączony" : (cur > 0.0005f ? "działa" : "pusty – doładuj"));
            string title = MagiaJewelryRules.Title(MagiaChargeable.Label(it), kind, status);
            float titleH = 26f * k;
            float inner = MagiaJewelryRules.InnerPad(k);
            GamePanelSkin.Label(new Rect(midX, rr.y + inner, midW, titleH), Ellipsize(title, _cell, midW), _cell);

            float yIn = rr.y + inner + titleH + 4f * k;
            float fxH = 24f * k;
            float maxFxH = 52f * k;
            if (rune < 0)
                GamePanelSkin.Label(new Rect(midX, yIn, midW, maxFxH), "Brak runy – zaklnij w kręgu runicznym", _sub);
            else
            {
                float ico = 22f * k;
                Texture2D rIco = null;
                try { rIco = MagiaRuneDisplay.Icon((MagiaRuneId)(byte)rune); } catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.RuneIcon", e); }
                float labX = midX, labW = midW;
                if (rIco != null)
                {
                    GUI.DrawTexture(new Rect(midX, yIn + 2f * k, ico, ico), rIco, ScaleMode.ScaleToFit);
                    labX = midX + ico + 6f * k; labW = midW - (ico + 6f * k);
                }
                string line = def != null ? EffectLine(def.Name, def.Lore) : EffectLine(MagiaAmulet.RuneName(rune), MagiaAmuletPassive.Describe((MagiaRuneId)(byte)rune));
                GamePanelSkin.Label(new Rect(labX, yIn, labW, maxFxH), line, _sub);
                // The measured height of the effect text, clamped to 22·k–52·k, places the bar
                // row; if measuring fails, the default 24·k is used.
                try { fxH = Mathf.Clamp(_sub.CalcHeight(new GUIContent(line), labW), 22f * k, maxFxH); }
                catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.FxH", e); }
            }

            string valTxt = cur.ToString("0.#") + " / " + Mathf.FloorToInt(cap).ToString() + " Y";
            float valW = 0f;
            // Width is measured from a fixed sample string so the value column stays put as digits
            // change; 130·k is used if measuring fails.
            try { valW = _small.CalcSize(new GUIContent("000,0 / 0000 Y")).x; } catch (Exception e) { MagiaLog.Site("MagiaJewelryPanel.ValW", e); valW = 130f * k; }
            Rect barR, valR;
            MagiaJewelryRules.BarRowRects(yIn + fxH + 10f * k, rr.yMax - inner, midX, midW, valW, k, out barR, out valR);
            // A capacity of zero or below shows an empty bar instead of dividing by it.
            MagiaPasChrome.Bar(barR, cap > 0f ? cur / cap : 0f, on, k);
            var valStyle = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
            GamePanelSkin.Label(valR, valTxt, valStyle);

            float totalBtnsH = btnH * 2 + gapBtn;
            float topY = rr.y + (rr.height - totalBtnsH) * 0.5f;
            var chargeR = new Rect(rx, topY, btnW, btnH);
            var toggleR = new Rect(rx, topY + btnH + gapBtn, btnW, btnH);

            // The same 0.0005 tolerance as TickCharge decides that the item is full.
            bool full = cur >= cap - 0.0005f;
            bool canCharge = rune >= 0 && !full;
            string chargeLabel = full ? "Pełny" : (_hold == it ? "Ładuję…" : "Doładuj");
            bool prevEn = GUI.enabled;
            GUI.enabled = canCharge;
            if (GUI.RepeatButton(chargeR, chargeLabel, _btn))
            {
                // RepeatButton is true on each frame it is held. Switching to another item ends
                // the previous charge first, and every report refreshes _holdAt for Holding.
                if (_hold != it) { EndCharge(); _hold = it; }
                _holdAt = Time.unscaledTime;
            }
            // The on/off button is always clickable, even when charging is disabled; the message
            // shows the new state.
            GUI.enabled = true;
            if (GUI.Button(toggleR, on ? "Wyłącz" : "Włącz", _btn))
            {
                MagiaAmuletWear.SetOn(it, !on);
                var p0 = Player.m_localPlayer;
                if (p0 != null)
                    p0.Message(MessageHud.MessageType.TopLeft, MagiaChargeable.Label(it) + ": " + (!on ? "włączony" : "wyłączony"));
            }
            // The previous GUI.enabled state is restored so later controls are unaffected.
            GUI.enabled = prevEn;
        }

        /// <summary>
        /// Finds by binary search the longest prefix that still fits with "…" appended, and returns
        /// s unchanged if it already fits or maxW is under 8.
        /// </summary>
        private static string Ellipsize(string s, GUIStyle st, float maxW)
        {
            if (string.IsNullOrEmpty(s) || maxW < 8f) return s ?? "";
            if (st.CalcSize(new GUIContent(s)).x <= maxW) return s;
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // Rounding mid up lets lo advance when hi = lo + 1, so the loop always ends; lo
                // always names a prefix that fits, or 0.
                int mid = (lo + hi + 1) / 2;
                var cand = s.Substring(0, mid) + "…";
                if (st.CalcSize(new GUIContent(cand)).x <= maxW) lo = mid;
                else hi = mid - 1;
            }
            // If not even one character fits beside the ellipsis, only "…" is returned.
            return lo > 0 ? s.Substring(0, lo) + "…" : "…";
        }

        /// <summary>Efekt = "nazwa – definicja" w jednej linii (łamania wierszy i podwójne spacje zwinięte).</summary>
        private static string EffectLine(string name, string lore)
        {
            string n = (name ?? "").Trim();
            // Line breaks become spaces and runs of spaces are collapsed, so the lore fits the
            // single effect line; an empty name or lore returns the other part alone.
            string d = (lore ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
            while (d.Contains("  ")) d = d.Replace("  ", " ");
            if (string.IsNullOrEmpty(n)) return d;
            if (string.IsNullOrEmpty(d)) return n;
            return n + " – " + d;
        }

        /// <summary>
        /// Returns at most the first two equipped amulets in inventory order, or an empty list when
        /// there is no player or inventory.
        /// </summary>
        internal static List<ItemDrop.ItemData> WornTwo(Player p)
        {
            var worn = new List<ItemDrop.ItemData>(2);
            if (p == null) return worn;
            var inv = p.GetInventory();
            if (inv == null) return worn;
            foreach (var d in inv.GetAllItems())
            {
                if (d != null && d.m_equipped && MagiaAmulet.IsAmulet(d))
                {
                    worn.Add(d);
                    if (worn.Count >= 2) break;
                }
            }
            return worn;
        }
    }
}
