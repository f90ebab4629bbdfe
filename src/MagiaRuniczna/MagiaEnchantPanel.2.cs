/*
 * Shows an IMGUI window listing the local player's equipped enchanted items and amulets, each with
 * rune, effect, charge bar and buttons to toggle, jump or recharge while held. One hidden
 * GameObject is created on first Open and kept across scene loads. Open saves the cursor state and
 * Close restores it, while the static flags s_open and s_closedFrame answer IsOpen and BlocksMenu
 * for other code. Update rebuilds the item list every 0.25 s of unscaled time and calls ChargeTick
 * each frame. DrawGui, attached in Awake, draws rows whose RepeatButton stamps _hold and _holdAt,
 * and ChargeTick keeps transferring energy only while that stamp is fresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Lista noszonych zaklętych przedmiotów: runa, efekt i ładunek, włączanie i wyłączanie oraz doładowanie
    /// przytrzymaniem przycisku (eitrem albo z przepływu).</summary>
    public class MagiaEnchantPanel : MonoBehaviour
    {
        /// <summary>
        /// Both checks matter: s_open is static, so after the panel object is destroyed the flag
        /// alone could still read true.
        /// </summary>
        public static bool IsOpen => s_inst != null && s_open;
        // Przez jedną klatkę po zamknięciu panel nadal blokuje menu, żeby ten sam wciśnięty klawisz
        // nie otworzył od razu czegoś innego.
        public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

        private static MagiaEnchantPanel s_inst;
        private static bool s_open;
        /// <summary>
        /// Starts at -10 so that in the first frames, before any close, BlocksMenu's test (-10
        /// &gt;= frameCount - 1) is false.
        /// </summary>
        private static int s_closedFrame = -10;
        private float _listAt;

        /// <summary>
        /// Lazily creates the single panel object, and DontDestroyOnLoad keeps it alive across
        /// scene loads. Awake runs inside AddComponent, so the GUI hook is attached before Open
        /// continues.
        /// </summary>
        private static MagiaEnchantPanel Inst()
        {
            if (s_inst == null)
            {
                var go = new GameObject("MagiaEnchantPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaEnchantPanel>();
            }
            return s_inst;
        }

        internal static void Open()
        {
            var i = Inst();
            // A second Open while already open changes nothing, so the saved cursor state and
            // scroll position survive.
            if (s_open) return;
            s_open = true;
            // Stored so Update can pass it to MagiaPanelClose.Now, which needs to know the frame
            // the panel opened on.
            i._openedFrame = Time.frameCount;
            // Zero forces the next Update to rebuild the item list at once.
            i._listAt = 0;
            i._scroll = Vector2.zero;
            // The cursor state is captured before EnsureCursorFree changes it, and only once per
            // open/close pair, so it is never overwritten with the freed state.
            if (!i._cursorSaved) { i._prevLock = Cursor.lockState; i._prevVisible = Cursor.visible; i._cursorSaved = true; }
            GrimuarUI.EnsureCursorFree();
        }
        internal static void Close()
        {
            // Returns early when nothing is open, so Close can be called from several places in
            // one frame without repeating the restore.
            if (s_inst == null || !s_open) return;
            s_open = false;
            // Recorded so that BlocksMenu stays true for this frame and the next.
            s_closedFrame = Time.frameCount;
            // Ends any recharge in progress, which logs its total and ends a flow session.
            s_inst.EndCharge();
            if (!s_inst._cursorSaved) return;
            s_inst._cursorSaved = false;
            try
            {
                // Restores through ZCursor first; if that throws, the catch writes the saved
                // values directly to Unity's Cursor.
                ZCursor.LockState = s_inst._prevLock;
                if (s_inst._prevVisible) ZCursor.Show(); else ZCursor.Hide();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantPanel.Close", ex); Cursor.lockState = s_inst._prevLock; Cursor.visible = s_inst._prevVisible; }
        }

        /// <summary>Porządek kategorii: broń, zbroja, naszyjniki, pierścienie.</summary>
        internal static int Order(int scope, bool jewel, bool ring)
            => jewel ? (ring ? 4 : 3) : scope == 1 ? 0 : 1;

        /// <summary>Założone przedmioty z zaklęciem albo z runą amuletu, posortowane według kategorii.</summary>
        internal static void Collect(Player p, List<ItemDrop.ItemData> list)
        {
            // The list is cleared first, so a null player or inventory leaves it empty rather than
            // holding stale items.
            list.Clear();
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || !it.m_equipped) continue;
                // Amulets qualify when RuneOf returns a non-negative rune, and other items qualify
                // when MagiaEnchant.Has is true. Unequipped items are skipped on the line above.
                if (MagiaAmulet.IsAmulet(it) ? MagiaAmulet.RuneOf(it) >= 0 : MagiaEnchant.Has(it))
                    list.Add(it);
            }
            // Sort keys from Order: scope 1 (weapon) gives 0, other non-jewel items 1, necklaces 3
            // and rings 4. For example, a ring, a sword and a helmet come out as sword, helmet,
            // ring. List.Sort is not stable, so equal keys may swap between refreshes.
            list.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
        }
        private static int OrderOf(ItemDrop.ItemData it)
            => Order(MagiaEnchant.Scope(it), MagiaAmulet.IsAmulet(it), MagiaAmuletWear.IsRingItem(it));

        /// <summary>
        /// 10 is only the starting capacity, and the list grows as needed. Collect refills it in
        /// place, and Draw reads whatever the last refresh left.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>(10);

        private void Update()
        {
            if (!s_open) return;
            var p = Player.m_localPlayer;
            // A missing or dead local player closes the panel before any item is touched.
            if (p == null || p.IsDead()) { Close(); return; }
            if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
            // Cursor freeing is repeated every frame while open, not only in Open.
            GrimuarUI.EnsureCursorFree();

            // Throttles list rebuilding to once per 0.25 s of unscaled time, so it still runs
            // while game time is paused or slowed.
            if (Time.unscaledTime >= _listAt)
            {
                _listAt = Time.unscaledTime + 0.25f;
                Collect(p, _items);
                // Every listed item goes through EnsureMigrated on each refresh, before drawing
                // reads its levels.
                foreach (var it in _items) MagiaEnchantLevels.EnsureMigrated(it);
            }
            // Runs every frame, not only on refreshes, because the charge step is scaled by
            // Time.deltaTime.
            ChargeTick(p);
        }

        /// <summary>
        /// _hold is the item being recharged; _holdAt is the last unscaled time its button reported
        /// being pressed.
        /// </summary>
        private ItemDrop.ItemData _hold;
        private float _holdAt = -10f;
        /// <summary>
        /// RepeatButton returns true only on GUI passes while pressed, so a 0.15 s window bridges
        /// the frames between them. For example, a press stamped at 10.00 keeps Holding true until
        /// 10.15, after which ChargeTick ends the charge.
        /// </summary>
        private bool Holding => _hold != null && Time.unscaledTime - _holdAt < 0.15f;

        // Doładowanie trwa dopóki trzyma się przycisk: z przepływu albo za eitr gracza.
        private void ChargeTick(Player p)
        {
            if (!Holding) { EndCharge(); return; }                      // puścił przycisk – koniec
            // Stops if the held item is no longer in the inventory, for example after being
            // dropped while the button is still down.
            if (!p.GetInventory().ContainsItem(_hold)) { EndCharge(); return; }
            float cap = MagiaChargeable.Cap(_hold);
            float now = MagiaChargeable.Of(_hold);
            float need = cap - now;
            // need is the room left below the cap. Anything under 0.0005 counts as full, the same
            // tolerance DrawRow uses, so a tiny float remainder ends the charge.
            if (need <= 0.0005f) { EndCharge(); return; }
            float eitr;
            if (MagiaStationFlow.On)
            {
                // In flow mode, Want sizes this frame's request from deltaTime and need. Ask turns
                // it into a request, and Grant's return, possibly zero, is what gets added to the
                // item.
                float want = MagiaFlowChargeStep.Want(Time.deltaTime, need);
                eitr = want > 0f ? MagiaStationFlow.Grant(StationFlowRules.Ask(want, 0f)) : 0f;
                Rate = MagiaFlowChargeStep.LastRate;
            }
            else
            {
                // In eitr mode, the ChargeStep amount (no rate limit, float.MaxValue) is capped by
                // what Peek reports the player has, and only that amount is paid. For example, a
                // step of 3 with 1.2 eitr available pays and adds 1.2.
                eitr = Mathf.Min(MagiaRuneStationPanel.ChargeStep(Time.deltaTime, float.MaxValue, need), MagiaEnergy.Peek(p));
                if (eitr > 0f) MagiaEnergy.Pay(p, eitr, EnergyUse.Station);
            }
            // The new charge is now + eitr, and _acc sums every transfer of this hold for the
            // EndCharge log line.
            if (eitr > 0f) { MagiaChargeable.Set(_hold, now + eitr); _acc += eitr; }
        }
        internal static float Rate;
        private float _acc;

        /// <summary>
        /// Logs only when something was actually added, and ends the flow session only when an item
        /// was held in flow mode. Clearing _hold and _acc lets the next press start a fresh total.
        /// </summary>
        private void EndCharge()
        {
            if (_hold != null && _acc > 0f)
                MagiaRunicznaPlugin.Log?.LogInfo("Panel zaklęć (0.40.513): doładowano " + MagiaChargeable.Label(_hold)
                    + " o " + _acc.ToString("0.#") + MagiaEnchantPolicy.Unit);
            if (_hold != null && MagiaStationFlow.On) MagiaStationFlow.End();
            _hold = null; _acc = 0;
        }

        /// <summary>Rysowanie przez wspólną bramę GUI.</summary>
        private void Awake() => MagiaGuiGate.Attach(gameObject, "PanelZaklec", () => s_open, DrawGui);

        private int _openedFrame;
        private bool _cursorSaved, _prevVisible;
        private CursorLockMode _prevLock;
        private Vector2 _scroll;

        private GUIStyle _box, _title, _cell, _sub, _btn, _center, _small;
        private Texture2D _bg, _rowBg, _barBg, _barFill, _barOff;

        /// <summary>
        /// Solid creates textures with HideAndDontSave, so they are destroyed here explicitly. Null
        /// entries, left when Styles never ran, are skipped.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var t in new[] { _bg, _rowBg, _barBg, _barFill, _barOff })
                if (t != null) UnityEngine.Object.Destroy(t);
        }

        /// <summary>
        /// Builds a 1×1 single-colour texture that style backgrounds and DrawTexture stretch to any
        /// rectangle; Apply uploads the pixel.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c); t.Apply();
            return t;
        }

        /// <summary>
        /// Textures and styles are built lazily on the first draw because GUI.skin is only usable
        /// inside OnGUI. Font sizes are rescaled by k on every call; for example, k = 1.25 gives a
        /// 45-point title and 25-point cells.
        /// </summary>
        private void Styles(float k)
        {
            int Sz(float u) => Mathf.RoundToInt(u * k);
            if (_bg == null)
            {
                _bg = Solid(new Color(0.11f, 0.09f, 0.07f, 0.96f));
                _rowBg = Solid(new Color(1f, 1f, 1f, 0.05f));
                _barBg = Solid(new Color(0f, 0f, 0f, 0.55f));
                _barFill = Solid(new Color(0.45f, 0.72f, 1f, 0.95f));   // błękit eitru
                _barOff = Solid(new Color(0.5f, 0.5f, 0.5f, 0.8f));
            }
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.80f, 0.45f) } };
                _cell = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, normal = { textColor = new Color(0.95f, 0.92f, 0.85f) } };
                _sub = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
                _small = new GUIStyle(_sub) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
            }
            _title.fontSize = Sz(36);
            _cell.fontSize = Sz(20);
            _small.fontSize = _center.fontSize = Sz(18);
            // _sub takes the size just assigned to _small.
            _sub.fontSize = _small.fontSize;
            _btn.fontSize = Sz(20);
        }

        private void DrawGui()
        {
            // Poza grą panel zostaje zamknięty (stan trzymany w polach statycznych).
            if (!MagiaHudGate.InGame) { s_open = false; return; }
            if (!s_open) return;
            // Any exception from Draw is logged and closes the panel, so one failure is not
            // repeated on every GUI pass.
            try { Draw(); }
            catch (Exception ex) { MagiaLog.Site("MagiaEnchantPanel.Draw", ex); Close(); }
        }

        /// <summary>
        /// Amulets are split into ring or necklace first, and shields are named by item type before
        /// the scope test. That test maps scope 1 to weapon and every other scope to armour.
        /// </summary>
        internal static string SlotName(ItemDrop.ItemData it)
        {
            if (MagiaAmulet.IsAmulet(it))
                return MagiaAmuletWear.IsRingItem(it) ? "Pierścień" : "Amulet / naszyjnik";
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return "Tarcza";
            return MagiaEnchant.Scope(it) == 1 ? "Broń" : "Zbroja";
        }

        private void Draw()
        {
            // k scales a layout designed for 1080 pixels of height and is clamped to 1–1.55, so
            // small screens never shrink the panel. For example, 1440 px gives k ≈ 1.33.
            float k = Mathf.Clamp(Screen.height / 1080f, 1f, 1.55f);
            Styles(k);
            // A negative depth draws this GUI above OnGUI layers with a higher depth.
            GUI.depth = -1000;

            float w = Mathf.Min(Screen.width * 0.80f, 1100f * k);
            float row = 112f * k;
            // Height fits the header, one 112·k row per item (at least one row, so the empty
            // message fits) and the footer, capped at 85% of the screen. For example, at k = 1
            // with 3 items it is 150 + 336 + 60 = 546.
            float h = Mathf.Min(Screen.height * 0.85f, 150f * k + Mathf.Max(1, _items.Count) * row + 60f * k);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(rect, GUIContent.none, _box);

            float pad = 22f * k;
            GUI.Label(new Rect(rect.x + pad, rect.y + 12f * k, rect.width - 2f * pad, 40f * k), "Zaklęte przedmioty", _title);
            // Read once per draw, so the hint text and every row's charge unit agree.
            bool gate = MagiaEnchantPolicy.FlowMode;
            GUI.Label(new Rect(rect.x + pad, rect.y + 52f * k, rect.width - 2f * pad, 48f * k),
                "Runy na tym, co nosisz. Założone działają same; tu je wyłączysz albo doładujesz "
                + (gate ? "z przepływu – tyle Y na sekundę, ile masz wolnego przepływu (teraz " + MagiaEnergyLabels.FreeYps.ToString("0.#") + " Y/s)"
                        : "z eitru")
                + " – przytrzymaj „Doładuj”. Efekt i poziom wybiera się w Kręgu runicznym (Zaklinanie).",
                _sub);

            var listRect = new Rect(rect.x + pad, rect.y + 104f * k, rect.width - 2f * pad, rect.height - 150f * k);
            if (_items.Count == 0)
            {
                GUI.Label(new Rect(listRect.x, listRect.y + 8f * k, listRect.width, 60f * k),
                          "Nie nosisz żadnego zaklętego przedmiotu. Wyryj runę na broni, zbroi albo załóż amulet lub pierścień.", _sub);
            }
            // Content height is at least the visible height and grows to count × row, so scrolling
            // begins once rows overflow. 20·k of width is left for the vertical scrollbar.
            var view = new Rect(0, 0, listRect.width - 20f * k, Mathf.Max(listRect.height, _items.Count * row));
            _scroll = GUI.BeginScrollView(listRect, _scroll, view);
            for (int i = 0; i < _items.Count; i++)
                DrawRow(new Rect(0, i * row, view.width, row - 8f * k), _items[i], k, gate);
            GUI.EndScrollView();

            // The hint shows the configured toggle key, or U when that config entry is not bound.
            string key = MagiaAmuletWear.ToggleKey != null ? MagiaAmuletWear.ToggleKey.Value.ToString() : "U";
            GUI.Label(new Rect(rect.x, rect.yMax - 36f * k, rect.width, 28f * k), "[" + key + "] / [Esc] / prawy przycisk – zamknij", _center);
        }

        private void DrawRow(Rect rr, ItemDrop.ItemData it, float k, bool flow)
        {
            GUI.DrawTexture(rr, _rowBg);

            // Ikona efektu – ta sama, którą widać na przedmiocie.
            float icon = 64f * k;
            MagiaEnchantIcons.DrawImgui(new Rect(rr.x + 12f * k, rr.y + (rr.height - icon) / 2f, icon, icon), it);

            bool jump = MagiaEnchant598.JumpItem(it);
            float x0 = rr.x + icon + 30f * k;
            float ctrlW = 150f * k;
            // Items for which JumpItem is true get a third button, so the text column loses one
            // more control width plus 10·k of spacing.
            float textW = rr.xMax - (jump ? 3 : 2) * ctrlW - (jump ? 40f : 30f) * k - x0;
            int rune = MagiaChargeable.RuneOf(it);
            var def = MagiaEnchantLevels.DefOf(it);
            int level = MagiaEnchantLevels.LevelOf(it);
            bool enabled = MagiaEnchantLevels.Enabled(it);
            bool glows = MagiaEnchantLevels.Glows(it);

            // Disabled takes precedence over everything else; otherwise Glows decides between
            // working and empty.
            string status = !enabled ? "<color=#ff8a6a>wyłączony</color>" : glows ? "<color=#9fe39f>działa</color>" : "<color=#ffcf6a>pusty – doładuj</color>";
            GUI.Label(new Rect(x0, rr.y + 4f * k, textW, 28f * k),
                      "<b>" + MagiaChargeable.Label(it) + "</b>  ·  " + SlotName(it) + "  ·  " + status, _cell);
            GUI.Label(new Rect(x0, rr.y + 32f * k, textW, 44f * k),
                      "Runa " + MagiaAmulet.RuneName(rune)
                      + (def != null ? "  ·  <color=#ffe08a>" + def.Name + "</color>"
                         + (def.Leveled ? " (" + def.LevelText(level) + ")" : "") + " – " + def.Lore : ""), _sub);

            // Ładunek
            float cap = MagiaChargeable.Cap(it);
            float cur = MagiaChargeable.Of(it);
            Rect barRect = new Rect(x0, rr.y + rr.height - 26f * k, textW, 16f * k);
            GUI.DrawTexture(barRect, _barBg);
            // Fill width is cur/cap clamped to 0–1, and 0 when cap is not positive, which avoids a
            // division by zero. For example, 7.5 of 10 fills 75%. Disabled items use the grey
            // fill.
            GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width * Mathf.Clamp01(cap > 0 ? cur / cap : 0), barRect.height),
                            enabled ? _barFill : _barOff);
            // Current charge shows one decimal while the cap is floored, as in "7.5 / 10 Y".
            GUI.Label(barRect, "Ładunek " + cur.ToString("0.#") + " / " + Mathf.FloorToInt(cap) + (flow ? " Y" : " eitru"), _small);

            // Doładuj / Wyłącz
            Rect charge = new Rect(rr.xMax - 2f * ctrlW - 20f * k, rr.y + (rr.height - 44f * k) / 2f, ctrlW, 44f * k);
            Rect toggle = new Rect(rr.xMax - ctrlW - 10f * k, charge.y, ctrlW, charge.height);
            if (jump)
            {
                var back = new Rect(charge.x - ctrlW - 10f * k, charge.y, ctrlW, charge.height);
                // The jump button is greyed out when JumpReady is false. GUI.enabled is restored
                // on both paths so the controls after it are not disabled.
                GUI.enabled = MagiaEnchant598.JumpReady(it);
                if (GUI.Button(back, "Przeskok", _btn))
                {
                    // Closing first releases the cursor and ends any charge before OpenJump.
                    // Returning skips the rest of this row for the current GUI pass.
                    Close();
                    MagiaEnchant598.OpenJump(it);
                    GUI.enabled = true;
                    return;
                }
                GUI.enabled = true;
            }
            // Same 0.0005 tolerance as ChargeTick, so a full item's button is disabled and reads
            // "Pełny".
            bool full = cur >= cap - 0.0005f;
            GUI.enabled = !full;
            // Only the timestamp is set here, on each GUI pass while pressed; the energy transfer
            // itself happens in Update through ChargeTick.
            if (GUI.RepeatButton(charge, full ? "Pełny"
                                              : ((object)_hold == (object)it && Holding ? "Ładuję…" : "Doładuj"), _btn))
            {
                // The object casts force a reference comparison. Pressing another item's button
                // first ends the previous charge, so its total is logged under the right item.
                if ((object)_hold != (object)it) { EndCharge(); _hold = it; }
                _holdAt = Time.unscaledTime;
            }
            GUI.enabled = true;
            // enabled holds the value from before the flip, which is why the message and log
            // negate it.
            if (GUI.Button(toggle, enabled ? "Wyłącz" : "Włącz", _btn))
            {
                MagiaEnchantLevels.SetEnabled(it, !enabled);
                var p = Player.m_localPlayer;
                if (p != null)
                    p.Message(MessageHud.MessageType.TopLeft, MagiaChargeable.Label(it) + " (runa " + MagiaAmulet.RuneName(rune)
                              + "): " + (!enabled ? "włączony" : "wyłączony"));
                MagiaRunicznaPlugin.Log?.LogInfo("Panel zaklęć (0.40.513): " + MagiaChargeable.Label(it) + " " + (!enabled ? "włączony" : "wyłączony"));
            }
        }
    }
}
