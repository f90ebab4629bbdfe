/*
 * Draws the runic belt panel with Unity IMGUI on every GUI event and turns clicks into changes on
 * MagiaBeltState. The panel has a seven-slot belt strip at the top, a 24-rune rail on the left, a
 * filtered effect list in the centre and rune and effect detail on the right, with an essence bar
 * and save, load and activate buttons at the bottom. Panel-wide choices live in static fields that
 * persist between frames: the browsed rune, the selected effect id, the list filter, a pending
 * swap source and a timed status message. ApplyOpenSync reconciles these fields with the belt's
 * selected slot, either from OnPanelOpen or lazily on the first Draw while s_pendingOpenSync is
 * set. Each section paints and handles its own buttons in the same pass, so a change made by an
 * earlier section is visible to the sections drawn after it in that event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using MagiaRuniczna.Core;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Pas Runiczny w panelu Magia — styl scrolla-artefaktu.</summary>
    internal static class MagiaBeltPanel
    {
        /// <summary>
        /// Scroll offset of the centre effect list; GUI.BeginScrollView takes it and returns the
        /// new value every frame, so the position survives between frames.
        /// </summary>
        private static Vector2 s_scrollEffects;
        /// <summary>
        /// Status text shown under the effect list; Draw shows it only while unscaled time is below
        /// s_msgUntil, so it disappears without anyone clearing it.
        /// </summary>
        private static string s_msg;
        private static float s_msgUntil;
        /// <summary>
        /// Draw sets the backing field to false on every call, so a value set from outside lasts
        /// only until the next Draw.
        /// </summary>
        internal static bool WardMode
        {
            get { return s_wardMode; }
            set { s_wardMode = value; }
        }
        private static bool s_wardMode;
        /// <summary>
        /// -1 means no swap is pending; otherwise this is the index of the slot shift-clicked in
        /// DrawBelt, and the next slot click consumes it.
        /// </summary>
        private static int s_swapFrom = -1;
        /// <summary>
        /// DrawBelt and DoActivate write this unclamped from slot data, so readers pass it through
        /// ClampRune before indexing MrRunes.All or the catalog.
        /// </summary>
        private static int s_browseRune; // 0..23 — zakładka R1..R24
        /// <summary>
        /// Empty means nothing is chosen; DrawDetail and DrawBottom look it up with
        /// MagiaBeltCatalog.Get and treat a null result as no selection.
        /// </summary>
        private static string s_selectedEffectId = "";
        /// <summary>
        /// Set only by clicking a tab in DrawEffects, so it always matches a tab index there.
        /// </summary>
        private static int s_filter; // 0 all, 1 stałe, 2 sytuacyjne, 3 bojowe
        /// <summary>
        /// Static for the process, so the detailed first-open log line is written once and later
        /// opens log the short form.
        /// </summary>
        private static bool s_loggedOpen693;
        /// <summary>
        /// Starts true so that a Draw without a preceding OnPanelOpen still syncs once;
        /// ApplyOpenSync clears it at its end.
        /// </summary>
        private static bool s_pendingOpenSync = true;
        /// <summary>
        /// Animated essence value shown on the bar; a negative value makes the next DrawEssStrip
        /// snap to the real value instead of easing, which DrawPourBlock uses after a pour.
        /// </summary>
        private static float s_displayEssence = -1f;
        /// <summary>
        /// Velocity state that Mathf.SmoothDamp reads and writes; it must persist between frames
        /// for the easing to be continuous.
        /// </summary>
        private static float s_essenceAnimVel;
        /// <summary>
        /// Moves toward its target by unscaledDeltaTime / 0.25 per frame, so a full green-to-red
        /// crossfade takes a quarter second.
        /// </summary>
        private static float s_actAnim; // 0=ACTIVATE→green, 1=DEACTIVATE→red
        /// <summary>
        /// Unscaled time at which the activate-button size pulse ends; TriggerActPulse sets it 0.28
        /// s ahead.
        /// </summary>
        private static float s_actPulseUntil;
        private static bool s_actHover;
        /// <summary>
        /// Draw records both of these on every call.
        /// </summary>
        private static Rect s_lastPanelArea;
        private static float s_lastSc = 1f;

        /// <summary>
        /// Key under which the save button stores the serialized belt script in the local player's
        /// m_customData, and from which the load button reads it back.
        /// </summary>
        private const string BeltSaveKey = "MR_PasZwój_0";

        /// <summary>EssBarFrame 2106×380; stała = lewy rampion; transition X=1700→ściśnięcie mostu; drain x=1759–2040.</summary>
        private const float EssBarSrcW = 2106f;
        private const float EssBarSrcH = 380f;
        /// <summary>
        /// The first EssBarLeftSrc source pixels form a left part drawn at uniform scale, and
        /// everything from EssBarRightStart to the right edge is drawn unstretched. The span
        /// between them is stretched horizontally. 360 + 1340 (EssBarFillW) = 1700, so the middle
        /// slice's UV width equals the gap between these two constants, and changing one means
        /// changing the others.
        /// </summary>
        private const float EssBarLeftSrc = 360f;
        private const float EssBarRightStart = 1700f;
        /// <summary>
        /// Fill* is the essence fill rectangle and Cost* the drain readout window, both in
        /// source-texture pixels; DrawEssStrip maps them to screen space through its MapX and MapY.
        /// </summary>
        private const float EssBarFillX = 357f;
        private const float EssBarFillY = 133f;
        private const float EssBarFillW = 1340f;
        private const float EssBarFillH = 124f;
        private const float EssBarCostX = 1759f;
        private const float EssBarCostY = 83f;
        private const float EssBarCostW = 281f;
        private const float EssBarCostH = 221f;

        /// <summary>
        /// Uses unscaled time, so the 4-second display counts down even while game time is paused
        /// or scaled.
        /// </summary>
        internal static void Msg(string t)
        {
            s_msg = t;
            s_msgUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// State and catalog are loaded first because ApplyOpenSync reads slots and catalog
        /// entries; the sync then runs at once, with logging.
        /// </summary>
        internal static void OnPanelOpen()
        {
            s_pendingOpenSync = true;
            MagiaBeltState.EnsureLoaded();
            MagiaBeltCatalog.Ensure();
            ApplyOpenSync(log: true);
        }

        /// <summary>
        /// Picks the belt's selected slot, falling back to slot 0 when it is invalid. It resolves
        /// the browsed rune from that slot's rune and the previous browse value, and takes the
        /// first catalog effect of that rune as a default. It then lets MagiaBeltPanelOpenRules
        /// choose the effect id from the previous selection, the slot's effect and that default.
        /// </summary>
        private static void ApplyOpenSync(bool log)
        {
            int sel = MagiaBeltState.Selected;
            if (!MagiaBeltRules.ValidSlot(sel))
                sel = 0;
            var slot = MagiaBeltState.Get(sel);
            // 24 is the rune count, the same range ClampRune enforces.
            s_browseRune = MagiaBeltPanelOpenRules.ResolveBrowseRune(
                slot.Rune, s_browseRune, 24);
            string defId = "";
            var runeList = MagiaBeltCatalog.ForRuneGameplay((MagiaRuneId)(byte)ClampRune(s_browseRune));
            // A null or empty list, or a null first entry, leaves the default as an empty string.
            if (runeList != null && runeList.Count > 0 && runeList[0] != null)
                defId = runeList[0].Id ?? "";
            s_selectedEffectId = MagiaBeltPanelOpenRules.ResolveInitialEffectId(
                s_selectedEffectId, slot.EffectId, defId);
            // Clearing the flag here keeps Draw from repeating the sync on later frames.
            s_pendingOpenSync = false;
            // The first logged open writes selection, rune, effect and readiness; later opens
            // write only selection and effect. Logging exceptions go to MagiaLog.Site so they do
            // not abort opening the panel.
            if (log && !s_loggedOpen693) {
                s_loggedOpen693 = true;
                try {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[693-pas] first open selected=" + sel + " rune=" + slot.Rune +
                        " effectId=" + s_selectedEffectId + " ready=" +
                        MagiaBeltPanelOpenRules.ActivateReady(s_selectedEffectId));
                }
                catch (Exception _b) { MagiaLog.Site("693-pas", _b); }
            } else if (log) {
                try {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "[693-pas] open selected=" + sel + " effectId=" + s_selectedEffectId);
                }
                catch (Exception _b) { MagiaLog.Site("693-pas", _b); }
            }
        }

        /// <summary>
        /// Entry point called each GUI event while the panel is shown. It ensures data is loaded,
        /// syncs if still pending, fills the background and then draws the sections in a fixed
        /// order. The belt comes before the rail and effect list so that a slot click updates
        /// s_browseRune before those read it, and runeName is read after DrawRunes so that a rail
        /// click in the same event already changes the centre title.
        /// </summary>
        internal static void Draw(Rect area, float sc, Player p, Action drawWard = null)
        {
            MagiaBeltState.EnsureLoaded();
            MagiaBeltCatalog.Ensure();
            if (s_pendingOpenSync)
                ApplyOpenSync(log: true);
            s_wardMode = false;
            s_lastPanelArea = area;
            s_lastSc = sc;
            Rect inner = MagiaBeltLayout.ContentRect(area);

            // Uses the panel texture when it is loaded; otherwise it falls back to a near-black
            // translucent fill so the content stays readable.
            var bg = MagiaBeltAssets.PanelBg;
            if (bg != null)
                GUI.DrawTexture(inner, bg, ScaleMode.StretchToFill);
            else
            {
                GUI.color = new Color(0.08f, 0.07f, 0.06f, 0.92f);
                GUI.DrawTexture(inner, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Six layout cells: the rune rail (left), the belt (top), the effect list (centre),
            // detail (right), and the essence strip and buttons (bottom left and right).
            var cell0 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellLeft);
            var cell1 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellTop);
            var cell2 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellCenter);
            var cell3 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellRight);
            var cell4 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellBotL);
            var cell5 = MagiaBeltLayout.Cell(inner, MagiaBeltLayout.CellBotR);

            float pad = 10f * sc;
            // Style returns cached instances, so these three are shared with every other caller
            // that asks for the same size and weight.
            var head = Style(26f, sc, true);
            var body = Style(20f, sc, false);
            var small = Style(16f, sc, false);

            DrawBelt(cell1, sc, head, small);
            DrawRunes(cell0, sc, small);
            string runeName = MrRunes.All[ClampRune(s_browseRune)].Name.ToUpperInvariant();
            DrawEffects(cell2, sc, head, body, small, runeName);
            DrawDetail(cell3, sc, head, body, small, p);
            DrawBottom(cell4, cell5, sc, body, small, inner.x);

            // The message sits at the bottom of the centre cell, over the end of the effect list,
            // for as long as its timer runs.
            if (!string.IsNullOrEmpty(s_msg) && Time.unscaledTime < s_msgUntil)
                GamePanelSkin.Label(new Rect(cell2.x + pad, cell2.yMax - 22f * sc, cell2.width - 2f * pad, 20f * sc), s_msg, small);
        }

        /// <summary>
        /// Keeps a rune index in 0..23, for example -1 → 0 and 30 → 23.
        /// </summary>
        private static int ClampRune(int r) { return Mathf.Clamp(r, 0, 23); }

        // --- Belt strip ---
        private static void DrawBelt(Rect top, float sc, GUIStyle head, GUIStyle small)
        {
            var br = MagiaBeltLayout.BeltRect(top, sc);
            if (MagiaBeltAssets.Belt != null)
                GUI.DrawTexture(br, MagiaBeltAssets.Belt);

            int sel = MagiaBeltState.Selected;
            // One pulse value is shared by every slot, so all glows breathe in step.
            float pulse = MagiaBeltLayout.PulseAlpha(Time.unscaledTime);
            var gold = BeltPlayerColor();
            for (int i = 0; i < 7; i++)
            {
                var slotR = MagiaBeltLayout.SlotRect(br, i);
                var st = MagiaBeltState.Get(i);
                bool isSel = i == sel;

                if (i == sel)
                    DrawBeltRingGlow(MagiaBeltLayout.SelectRingRect(slotR), sc, gold, pulse);

                // A negative Rune marks an empty slot; only filled slots get a glyph and a clear
                // button.
                if (st.Rune >= 0)
                {
                    var glyphR = MagiaBeltLayout.GlyphRect(slotR);
                    var col = st.On ? MagiaBeltAssets.GlyphColorForEffect(st.EffectId) : new Color(0.42f, 0.4f, 0.38f, 0.85f);
                    DrawRuneIconTinted(glyphR, st.Rune, sc, col, st.On);
                    // An active slot gets a second glow in its effect colour drawn over the gold
                    // selection glow.
                    if (st.On)
                        DrawBeltRingGlow(MagiaBeltLayout.SelectRingRect(slotR), sc, MagiaBeltAssets.GlyphColorForEffect(st.EffectId), pulse);
                }

                if (isSel)
                {
                    var ring = MagiaBeltAssets.RingSelected;
                    if (ring != null)
                    {
                        var r = MagiaBeltLayout.SelectRingRect(slotR);
                        var prev = GUI.color;
                        // The ring's alpha stays between 0.7 and 1.0 as the pulse moves through
                        // 0..1.
                        float a = 0.7f + 0.3f * pulse;
                        GUI.color = new Color(1f, 1f, 1f, a);
                        GUI.DrawTexture(r, ring, ScaleMode.ScaleToFit);
                        GUI.color = prev;
                    }
                }

                // The X sits inside the slot rect and is hit-tested first; a click on it sets
                // clearClicked so the slot button below does not also react.
                bool clearClicked = false;
                Rect clearX = default(Rect);
                if (st.Rune >= 0) {
                    clearX = MagiaBeltLayout.SlotClearBtnRect(slotR, sc);
                    DrawSlotClearX(clearX, sc);
                    if (GUI.Button(clearX, GUIContent.none, GUIStyle.none)) {
                        ClearSlotPersist(i);
                        clearClicked = true;
                    }
                }
                // The slot button is also skipped whenever the pointer is over the X, so the slot
                // beneath never takes a press aimed at the X.
                bool overClear = st.Rune >= 0 && Event.current != null &&
                    clearX.Contains(Event.current.mousePosition);

                // Three-way click. A pending swap completes, a shift-click starts a swap, and a
                // plain click selects the slot and browses its rune and effect. For example,
                // shift-click slot 2 stores s_swapFrom = 1; clicking slot 5 then swaps indices 1
                // and 4, flushes, shows "2 ↔ 5", clears the pending swap and selects index 4.
                if (!clearClicked && !overClear && GUI.Button(slotR, GUIContent.none, GUIStyle.none))
                {
                    if (s_swapFrom >= 0) {
                        MagiaBeltState.Swap(s_swapFrom, i);
                        MagiaBeltState.Flush();
                        // Slot numbers in messages are 1-based, while indices are 0-based.
                        Msg("Zamieniono " + (s_swapFrom + 1) + " ↔ " + (i + 1));
                        s_swapFrom = -1;
                        MagiaBeltState.Selected = i;
                    }
                    else if (Event.current != null && Event.current.shift) {
                        s_swapFrom = i;
                        Msg("Wybierz slot do zamiany z " + (i + 1));
                    }
                    else {
                        MagiaBeltState.Selected = i;
                        // Browsing follows the slot only when it holds a rune, and an empty
                        // EffectId keeps the current effect selection.
                        if (st.Rune >= 0) {
                            s_browseRune = st.Rune;
                            if (!string.IsNullOrEmpty(st.EffectId))
                                s_selectedEffectId = st.EffectId;
                        }
                    }
                }
            }
            DrawAllToggle(br, sc);
        }

        /// <summary>AKTYWUJ WSZYSTKIE ↔ DEZAKTYWUJ WSZYSTKIE — jeden przycisk pod slotem 7 (indeks 6).</summary>
        private static void DrawAllToggle(Rect br, float sc)
        {
            Rect slot7 = MagiaBeltLayout.SlotRect(br, 6);
            Rect clearXBtn = MagiaBeltLayout.SlotClearBtnRect(slot7, sc);
            float ew = Mathf.Max(64f * sc, 52f);
            float eh = clearXBtn.height * 2.1f;
            float ex = Mathf.Min(slot7.xMax + 22f * sc, br.xMax - ew - 4f * sc);
            float ey = slot7.center.y - eh * 0.5f;
            Rect er = new Rect(ex, ey, ew, eh);

            // has[i] requires both a rune and an effect id; the button disappears when no slot
            // qualifies.
            var on = new bool[7];
            var has = new bool[7];
            for (int i = 0; i < on.Length; i++)
            {
                var st = MagiaBeltState.Get(i);
                on[i] = st.On;
                has[i] = st.Rune >= 0 && !string.IsNullOrEmpty(st.EffectId);
            }

            if (!MagiaBeltAllToggleRules.AnyEffect(has))
                return;

            // MagiaBeltAllToggleRules picks the direction from the on and has flags, and the same
            // value chooses the label text.
            bool turnOn = MagiaBeltAllToggleRules.TurnOn(on, has);
            // Texture and label are painted only on Repaint; the click below is handled on every
            // event.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                var bar = MagiaBeltAssets.BarRed;
                if (bar != null)
                {
                    GUI.color = Color.white;
                    GUI.DrawTexture(er, bar, ScaleMode.StretchToFill);
                }
                var label = Style(16f, sc, true);
                label.alignment = TextAnchor.MiddleCenter;
                label.fontSize = Mathf.Max(1, Mathf.RoundToInt(16f * sc * 0.85f));
                label.normal.textColor = new Color(0.98f, 0.94f, 0.88f, 1f);
                GamePanelSkin.Label(er, MagiaBeltAllToggleRules.Label(turnOn), label);
            }

            // Runs the same ToggleAll used outside the panel and pulses the activate button as
            // visual feedback.
            if (GUI.Button(er, GUIContent.none, GUIStyle.none))
            {
                ToggleAll();
                TriggerActPulse();
            }
        }

        /// <summary>
        /// Callable from outside the panel, so it loads state itself. It flips only slots that have
        /// an effect and whose on-state differs from the chosen direction. For example, with
        /// effects in slots 0, 2 and 3, only slot 0 on and the direction on, slots 2 and 3 are
        /// toggled and changed = 2. It flushes only when something changed, and reports the count
        /// in the panel and as a centre HUD message.
        /// </summary>
        internal static void ToggleAll()
        {
            MagiaBeltState.EnsureLoaded();
            var on = new bool[7];
            var has = new bool[7];
            for (int i = 0; i < on.Length; i++)
            {
                var st = MagiaBeltState.Get(i);
                on[i] = st.On;
                has[i] = st.Rune >= 0 && !string.IsNullOrEmpty(st.EffectId);
            }
            // With nothing to toggle it reports that and returns before any state change.
            if (!MagiaBeltAllToggleRules.AnyEffect(has))
            {
                Msg(MagiaLang.L("Pas: brak efektów do włączenia", "Belt: no effects to enable"));
                return;
            }
            bool turnOn = MagiaBeltAllToggleRules.TurnOn(on, has);
            int changed = 0;
            for (int i = 0; i < on.Length; i++)
            {
                if (!has[i] || on[i] == turnOn)
                    continue;
                MagiaBeltState.Toggle(i);
                changed++;
            }
            if (changed > 0)
                MagiaBeltState.Flush();

            string m = (turnOn ? "Pas włączony – efekty: " : "Pas wyłączony – efekty: ") + changed;
            Msg(m);
            // The HUD message is wrapped so a failure there is only logged and does not undo the
            // toggles already made.
            try {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, m);
            }
            catch (Exception _b) { MagiaLog.Site("MagiaBeltPanel.ToggleAll", _b); }
        }

        /// <summary>
        /// Clears the slot through MagiaBeltState and reports the 1-based slot number.
        /// </summary>
        private static void ClearSlotPersist(int i)
        {
            MagiaBeltState.ClearSlot(i);
            Msg("Zdejęto runę ze slotu " + (i + 1));
        }

        /// <summary>
        /// Paints only on Repaint. It draws the red bar texture, or a flat dark red when that
        /// texture is missing, then an X drawn four times at a one-pixel (scaled) offset in dark
        /// colour to form an outline, and finally the light X on top.
        /// </summary>
        private static void DrawSlotClearX(Rect xr, float sc)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            var barRed = MagiaBeltAssets.BarRed;
            if (barRed != null)
            {
                GUI.color = Color.white;
                GUI.DrawTexture(xr, barRed, ScaleMode.StretchToFill);
            }
            else
            {
                GUI.color = new Color(0.45f, 0.12f, 0.10f, 0.95f);
                GUI.DrawTexture(xr, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            var onBtn = Style(16f, sc, true);
            onBtn.alignment = TextAnchor.MiddleCenter;
            onBtn.fontSize = Mathf.Max(1, Mathf.RoundToInt(16f * sc * 0.85f));
            float offset = Mathf.Max(1f, 1f * sc);
            onBtn.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            foreach (var dir in new Vector2[] {
                new Vector2(offset, 0), new Vector2(-offset, 0),
                new Vector2(0, offset), new Vector2(0, -offset) })
                GamePanelSkin.Label(new Rect(xr.x + dir.x, xr.y + dir.y, xr.width, xr.height), "X", onBtn);
            onBtn.normal.textColor = new Color(0.98f, 0.94f, 0.88f, 1f);
            GamePanelSkin.Label(xr, "X", onBtn);
        }

        // --- Left rail: Runy (pod Pasem, bez samodzielnego okna) ---
        private static void DrawRunes(Rect left, float sc, GUIStyle small)
        {
            float pad = 16f * sc;
            Rect rail = new Rect(left.x + pad, left.y + pad * 0.5f, left.width - 2f * pad, left.height - pad);
            for (int i = 0; i < 24; i++)
            {
                Rect tile;
                MagiaBeltLayout.RuneTileRect(rail, i, out tile);
                bool sel = s_browseRune == i;
                if (MagiaBeltAssets.Card != null)
                    GUI.DrawTexture(tile, MagiaBeltAssets.Card);
                else
                    DrawStoneTile(tile, sc);
                if (sel)
                    DrawAmberSelect(tile, sc);

                // The glyph and name block sits at 55% of the tile's spare height. For example,
                // for a 100×120 tile at sc = 1: glyphD = min(62, 62.4) = 62, nameH = 16.8, blockH
                // = 80.8, so by = tile.y + 39.2 × 0.55 ≈ tile.y + 21.6.
                float nameH = 16f * sc * 1.05f;
                float gap = 2f * sc;
                float glyphD = Mathf.Min(tile.width * 0.62f, tile.height * 0.52f);
                float blockH = glyphD + gap + nameH;
                float by = tile.y + (tile.height - blockH) * 0.55f;
                Rect glyph = new Rect(tile.x + (tile.width - glyphD) * 0.5f, by, glyphD, glyphD);
                // Every rail glyph uses the Stale class colour, whatever effects the rune has.
                var glyphCol = MagiaBeltAssets.ClassColor(MagiaBeltClass.Stale);
                DrawRuneIconTinted(glyph, i, sc, glyphCol, sel);
                string name = MrRunes.All[i].Name;
                Rect nameR = new Rect(tile.x + 2f * sc, glyph.yMax + gap, tile.width - 4f * sc, nameH);
                GamePanelSkin.Label(nameR, name, Centered(small));

                if (GUI.Button(tile, GUIContent.none, GUIStyle.none))
                {
                    s_browseRune = i;
                    var effs = MagiaBeltCatalog.ForRuneGameplay((MagiaRuneId)(byte)i);
                    // The search keeps the current effect when switching runes only if that id is
                    // in the new rune's list.
                    if (effs.Count > 0)
                    {
                        bool found = false;
                        for (int e = 0; e < effs.Count; e++)
                            if (effs[e].Id == s_selectedEffectId) { found = true; break; }
                        if (!found) s_selectedEffectId = effs[0].Id;
                    }
                    else
                        s_selectedEffectId = "";
                }
            }
        }

        // --- Center: Efekty Runy ---
        private static void DrawEffects(Rect center, float sc, GUIStyle head, GUIStyle body, GUIStyle small, string runeName)
        {
            float pad = 16f * sc;
            float titleH = 28f * sc;
            float tabH = 16f * sc;
            GamePanelSkin.Label(new Rect(center.x + pad, center.y + tabH, center.width * 0.48f, titleH), "EFEKTY RUNY: " + runeName, head);

            string[] tabs = { "Wszystkie", "Stałe", "Sytuacyjne", "Bojowe" };
            float tw = 110f * sc * 0.85f;
            float th = 26f * sc;
            // Tabs are packed leftward from the right padding. For example, at sc = 1 each tab is
            // 93.5 wide plus a 4 gap, so the four start 390 px left of the padded edge.
            float tx0 = center.xMax - pad - tabs.Length * (tw + 4f * sc);
            for (int t = 0; t < tabs.Length; t++)
            {
                Rect tr = new Rect(tx0 + t * (tw + 4f * sc), center.y + tabH + 2f * sc, tw, th);
                // Tab index t equals the filter value tested in the loop below, so the tab order
                // and the class checks must stay aligned.
                bool on = s_filter == t;
                var ts = Centered(small);
                if (on)
                    ts.normal.textColor = new Color(1f, 0.78f, 0.35f, 1f);
                else
                    ts.normal.textColor = new Color(0.72f, 0.68f, 0.60f, 0.95f);
                GamePanelSkin.Label(tr, tabs[t], ts);
                if (GUI.Button(tr, GUIContent.none, GUIStyle.none))
                    s_filter = t;
            }

            // The list starts below the title plus a 14·sc gap, and its height is what remains of
            // the cell minus bottom padding.
            float listY = center.y + tabH + titleH + 14f * sc;
            Rect listR = new Rect(center.x + pad, listY, center.width - 2f * pad, center.height - tabH - titleH - 14f * sc - pad);
            var defs = MagiaBeltCatalog.ForRuneGameplay((MagiaRuneId)(byte)ClampRune(s_browseRune));
            var filtered = new List<MagiaBeltEffectDef>(defs.Count);
            foreach (var d in defs)
            {
                // Filter 0 keeps everything; 1, 2 and 3 keep only Stale, Sytuacyjne and Bojowe
                // classes respectively.
                if (s_filter == 1 && d.Class != MagiaBeltClass.Stale) continue;
                if (s_filter == 2 && d.Class != MagiaBeltClass.Sytuacyjne) continue;
                if (s_filter == 3 && d.Class != MagiaBeltClass.Bojowe) continue;
                filtered.Add(d);
            }

            float rowH = 44f * sc;
            float rowSpacing = 4f * sc;
            // 18·sc is left free on the right for the vertical scrollbar.
            float innerW = listR.width - 18f * sc;
            float contentH = filtered.Count * (rowH + rowSpacing);
            // Content height is at least the view height, so short lists never show a scroll
            // range.
            s_scrollEffects = GUI.BeginScrollView(listR, s_scrollEffects, new Rect(0, 0, listR.width - 18f * sc, Mathf.Max(listR.height, contentH)));
            for (int e = 0; e < filtered.Count; e++)
            {
                var d = filtered[e];
                // Row rects are in scroll-content coordinates, starting at (0, 0), not panel
                // coordinates.
                Rect Row = new Rect(0, e * (rowH + rowSpacing), innerW, rowH);
                bool selRow = d.Id == s_selectedEffectId;
                GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.88f);
                GUI.DrawTexture(Row, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Unique effects always get a gold frame, brighter when selected; other rows get a
                // frame only when selected.
                if (d.Unique)
                    DrawSoftSelect(Row, sc, new Color(0.95f, 0.78f, 0.28f, selRow ? 1f : 0.82f));
                else if (selRow)
                    DrawSoftSelect(Row, sc, new Color(1f, 0.78f, 0.35f, 1f));

                // Columns are icon, name, class and cost. For example, with sc = 1 and innerW =
                // 500: textW = 500 − 150 − 120 − 24 = 206, stateX = 218, nameX = 52 and textMaxW =
                // max(20, 218 − 12 − 52) = 154.
                float iconW = 40f * sc;
                float nameW = 150f * sc;
                float stateW = 120f * sc;
                float glyphGap = 12f * sc;
                float textW = innerW - nameW - stateW - glyphGap * 2f;
                float stateX = Row.x + textW + glyphGap;
                float nameX = Row.x + iconW + 12f * sc;
                float textMaxW = Mathf.Max(20f * sc, stateX - 12f * sc - nameX);

                DrawRuneIconTinted(new Rect(Row.x + 6f * sc, Row.y + (rowH - iconW) * 0.5f, iconW, iconW), (byte)d.Rune, sc, MagiaBeltAssets.ClassColor(d.Class), false);
                var nm = Style(20f, sc, true);
                nm.clipping = TextClipping.Clip;
                nm.wordWrap = false;
                nm.alignment = TextAnchor.MiddleLeft;
                float nameRowH = 26f * sc;
                // Words are dropped from the end with an ellipsis until the estimated width,
                // padded by 15% because it is an estimate, fits textMaxW.
                string nameFit = MagiaTextFitRules.EllipsisWords(d.Name ?? "", s => MagiaEHoldRules.EstTextWidth(s, 20f * sc) * 1.15f <= textMaxW);
                GamePanelSkin.Label(new Rect(nameX, Row.y + (rowH - nameRowH) * 0.5f, textMaxW, nameRowH), nameFit, nm);

                // The class icon square starts at stateX, and the label takes what is left of the
                // 120·sc column after the icon and a gap.
                float classRowH = 32f * sc;
                var classIcon = MagiaBeltAssets.ClassIcon(d.Class);
                string className = MagiaBeltCatalog.ClassLabel(d);
                float classTextW = stateW - classRowH - 8f * sc;
                float classX = stateX;
                if (classIcon != null)
                    GUI.DrawTexture(new Rect(classX, Row.y + (rowH - classRowH) * 0.5f, classRowH, classRowH), classIcon, ScaleMode.ScaleToFit);
                var cn = Style(16f, sc, false);
                cn.normal.textColor = NeutralListText();
                cn.clipping = TextClipping.Clip;
                cn.alignment = TextAnchor.MiddleLeft;
                float classLabelH = 24f * sc;
                GamePanelSkin.Label(new Rect(classX + classRowH + 4f * sc, Row.y + (rowH - classLabelH) * 0.5f, classTextW, classLabelH), className, cn);

                var cost = Style(16f, sc, false);
                cost.normal.textColor = NeutralListText();
                cost.alignment = TextAnchor.MiddleRight;
                cost.clipping = TextClipping.Overflow;
                // The cost text is right-aligned in the last stateW of the row and may overflow
                // its rect.
                GamePanelSkin.Label(new Rect(Row.xMax - stateW - 4f * sc, Row.y, stateW, rowH), ShortCost(d), cost);

                // The whole row is an invisible button, handled after everything in it is drawn.
                if (GUI.Button(Row, GUIContent.none, GUIStyle.none))
                    s_selectedEffectId = d.Id;
            }
            GUI.EndScrollView();
        }

        // --- Right: Detail ---
        private static void DrawDetail(Rect right, float sc, GUIStyle head, GUIStyle body, GUIStyle small, Player p)
        {
            float pad = 16f * sc;
            int ri = ClampRune(s_browseRune);
            var rune = MrRunes.All[ri];
            var def = MagiaBeltCatalog.Get(s_selectedEffectId);

            float inset = right.width - 2f * pad;
            float yMax = right.yMax - pad;
            float gap = 14f * sc;
            float innerGap = 8f * sc;
            float boxPad = 12f * sc;

            float y = right.y + pad;
            float headH = 34f * sc;
            GamePanelSkin.Label(new Rect(right.x + pad, y, inset, headH), rune.Name.ToUpperInvariant(), head);
            y += headH + innerGap;

            float infoH = 110f * sc;
            var infoR = new Rect(right.x + pad, y, inset, infoH);
            DrawDimBorder(infoR, sc);
            // The large glyph fills 88% of the box's shorter side and is centred in the box.
            float glyphBig = Mathf.Min(infoR.width, infoR.height) * 0.88f;
            DrawRuneIconTinted(
                new Rect(infoR.x + (infoR.width - glyphBig) * 0.5f, infoR.y + (infoR.height - glyphBig) * 0.5f, glyphBig, glyphBig),
                ri, sc, PanelGold(), true);
            y = infoR.yMax + gap;

            // Lore gets at most 140·sc but leaves 260·sc below it, and never less than 80·sc. For
            // example, at sc = 1 and 400 px remaining: min(140, 140) = 140; with 300 remaining,
            // min(140, 40) = 40, raised to 80.
            float loreMaxH = Mathf.Min(140f * sc, yMax - y - 260f * sc);
            loreMaxH = Mathf.Max(80f * sc, loreMaxH);
            var loreStyle = Style(20f, sc, false);
            loreStyle.alignment = TextAnchor.UpperLeft;
            loreStyle.wordWrap = true;
            loreStyle.clipping = TextClipping.Overflow;
            loreStyle.normal.textColor = new Color(0.92f, 0.86f, 0.72f, 1f);
            FitLabelLeft(new Rect(right.x + pad, y, inset, loreMaxH), MagiaBeltRuneLore.For(ri), loreStyle, 20f, 16f, sc, 8);
            y += loreMaxH + gap;

            GamePanelSkin.Label(new Rect(right.x + pad, y, inset, headH), "WYBRANY EFEKT", head);
            y += headH + innerGap;

            // The effect box height follows an estimate of the description's line count. descW
            // removes the box padding and the icon width (effInnerH − 2·boxPad) from the inset.
            float effInnerH = 110f * sc;
            string descTxt = def != null ? StripMd(def.Desc) : "";
            float botH = 36f * sc;
            if (def != null) {
                var mdMeasure = Style(16f, sc, false);
                mdMeasure.wordWrap = true;
                float descW = inset - boxPad * 2f - (effInnerH - 2f * boxPad) - boxPad;
                int descLines = MagiaTextFitRules.Lines(descTxt,
                    s => MagiaEHoldRules.EstTextWidth(s, 16f * sc), Mathf.Max(40f, descW));
                // For example, at sc = 1 with 3 estimated lines: botH = max(36, 3 × 20 + 4) = 64,
                // and effH = max(110, 24 + 22 + 22 + 64 + 8) = 140.
                botH = Mathf.Max(36f * sc, descLines * (16f * sc * 1.25f) + 4f * sc);
            }
            float effH = Mathf.Max(effInnerH, boxPad * 2f + 22f * sc + 22f * sc + botH + 8f * sc);
            // The box is capped so that 100·sc remains below it, but never below 110·sc.
            float maxEff = Mathf.Max(effInnerH, yMax - y - 100f * sc);
            effH = Mathf.Min(effH, maxEff);
            var effR = new Rect(right.x + pad, y, inset, effH);
            DrawStoneTile(effR, sc);
            DrawDimBorder(effR, sc);

            if (def != null)
            {
                // The icon is as tall as the box's inner height, up to 84·sc, and sits at the
                // box's top-left.
                float icon = Mathf.Min(effR.height - 2f * boxPad, 84f * sc);
                Rect iconR = new Rect(effR.x + boxPad, effR.y + boxPad, icon, icon);
                DrawRuneIconTinted(iconR, (byte)def.Rune, sc, PanelGold(), true);
                float tx = iconR.xMax + boxPad;
                float tw = effR.xMax - boxPad - tx;
                var title = Style(20f, sc, true);
                title.alignment = TextAnchor.UpperLeft;
                title.wordWrap = true;
                title.clipping = TextClipping.Overflow;
                GamePanelSkin.Label(new Rect(tx, effR.y + boxPad, tw, 22f * sc), def.Name, title);

                var cls = Style(16f, sc, false);
                cls.normal.textColor = NeutralListText();
                cls.alignment = TextAnchor.MiddleLeft;
                cls.clipping = TextClipping.Overflow;
                var classIcon = MagiaBeltAssets.ClassIcon(def.Class);
                float classIconSz = 32f * sc * 0.7f;
                float classY = effR.y + boxPad + 24f * sc;
                if (classIcon != null)
                    GUI.DrawTexture(new Rect(tx, classY, classIconSz, classIconSz), classIcon, ScaleMode.ScaleToFit);
                float classH = Mathf.Max(classIconSz, 24f * sc);
                GamePanelSkin.Label(new Rect(tx + classIconSz + 4f * sc, classY, tw - classIconSz - 4f * sc, classH), MagiaBeltCatalog.ClassLabel(def), cls);

                // The description starts below the class row and fills the rest of the box down to
                // its bottom padding.
                float descY = classY + classIconSz + 6f * sc;
                float descH = effR.yMax - boxPad - descY;
                var md = Style(16f, sc, false);
                md.alignment = TextAnchor.UpperLeft;
                md.wordWrap = true;
                md.clipping = TextClipping.Overflow;
                md.normal.textColor = new Color(0.92f, 0.86f, 0.72f, 1f);
                // Preferred and minimum sizes are both 16, so FitLabelLeft never shrinks this text
                // and only cuts it with an ellipsis beyond 6 lines.
                FitLabelLeft(new Rect(tx, descY, tw, descH), descTxt, md, 16f, 16f, sc, 6);
            }
            else
                GamePanelSkin.Label(new Rect(effR.x + boxPad, effR.y + boxPad, effR.width - 2f * boxPad, effR.height - 2f * boxPad), "Wybierz efekt z listy", small);

            y = effR.yMax + gap;
            GamePanelSkin.Label(new Rect(right.x + pad, y, inset, headH), "SZCZEGÓŁY EFEKTU", head);
            y += headH + innerGap;

            if (def != null)
            {
                DrawKV(right.x + pad, ref y, inset, "Rodzaj", MagiaBeltCatalog.ClassLabel(def), small, sc);
                DrawKV(right.x + pad, ref y, inset, "Koszt Esencji", DetailCost(def), small, sc);
                // The requirements value is a fixed text.
                DrawKV(right.x + pad, ref y, inset, "Wymagania", "Brak", small, sc);
            }
        }

        // --- Bottom: Esencja + DETAILS box + 3 buttons ---
        private static void DrawBottom(Rect botL, Rect botR, float sc, GUIStyle body, GUIStyle small, float panelLeft)
        {
            DrawEssStrip(MagiaBeltLayout.EssStrip(botL, sc), sc, MagiaBeltState.Essence, MagiaBeltState.Cap,
                MagiaBeltState.DrainPerMin(true), small, panelLeft);

            MagiaBeltLayout.BotBar3(botR, sc, out var bBot, out var bTou, out var bAct);
            DrawScriptButton(bBot, MagiaBeltAssets.BtnSave);
            DrawScriptButton(bTou, MagiaBeltAssets.BtnLoad);

            var sel = MagiaBeltCatalog.Get(s_selectedEffectId);
            bool activeEffect = IsEffectActive(sel);
            float targetAnim = activeEffect ? 1f : 0f;
            // The 0.25 divisor gives a full 0→1 swing in a quarter second of unscaled time.
            s_actAnim = Mathf.MoveTowards(s_actAnim, targetAnim, Time.unscaledDeltaTime / 0.25f);
            // For 0.28 s after a pulse, the boost oscillates between 0 and 0.08 of the button
            // height. For example, height 40 and boost 0.08 grow the rect by 3.2 px, offset 1.6 px
            // on each side.
            float pulseBoost = Time.unscaledTime < s_actPulseUntil
                ? 0.04f + 0.04f * Mathf.Sin((s_actPulseUntil - Time.unscaledTime) * 40f)
                : 0f;

            var barGreen = MagiaBeltAssets.BarGreen;
            var barRed = MagiaBeltAssets.BarRed;
            Rect actR = bAct;
            if (pulseBoost > 0f)
            {
                float pad = bAct.height * pulseBoost;
                actR = new Rect(bAct.x - pad * 0.5f, bAct.y - pad * 0.5f, bAct.width + pad, bAct.height + pad);
            }
            if (barGreen != null)
            {
                // Green fades out as red fades in, so both textures together read as one button in
                // transition.
                GUI.color = new Color(1f, 1f, 1f, 1f - s_actAnim);
                GUI.DrawTexture(actR, barGreen, ScaleMode.StretchToFill);
            }
            if (barRed != null)
            {
                GUI.color = new Color(1f, 1f, 1f, s_actAnim);
                GUI.DrawTexture(actR, barRed, ScaleMode.StretchToFill);
            }
            // With neither texture loaded, a flat colour is lerped from green to red by the same
            // animation value.
            if (barGreen == null && barRed == null)
            {
                GUI.color = Color.Lerp(new Color(0.12f, 0.45f, 0.18f), new Color(0.55f, 0.12f, 0.10f), s_actAnim);
                GUI.DrawTexture(actR, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
            GUI.color = Color.white;

            var ev = Event.current;
            // The hover tint uses the unpulsed rect and paints only on Repaint.
            if (bAct.Contains(ev.mousePosition) && ev.type == EventType.Repaint)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.08f);
                GUI.DrawTexture(bAct, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Labels are drawn after the fills so the text sits on top.
            FitBtnLabel(bBot, "ZAPISZ SCHEMAT", sc);
            FitBtnLabel(bTou, "WCZYTAJ SCHEMAT", sc);
            FitBtnLabel(bAct, activeEffect ? "DEZAKTYWUJ" : "AKTYWUJ", sc);

            var p = Player.m_localPlayer;
            // Save serializes the belt into LastScript, flushes the state and also writes the
            // script under BeltSaveKey in the local player's custom data; a failure there is
            // logged, and the confirmation message still shows.
            if (GUI.Button(bBot, GUIContent.none, GUIStyle.none))
            {
                MagiaBeltState.LastScript = MagiaBeltState.SerializeScript();
                MagiaBeltState.Flush();
                try
                {
                    if (p != null && p.m_customData != null) p.m_customData[BeltSaveKey] = MagiaBeltState.LastScript;
                }
                catch (Exception _b) { MagiaLog.Site("MagiaBeltPanel.Save", _b); }
                Msg("Zapisano schemat runiczny.");
            }
            // Load prefers a non-empty script stored on the player and otherwise uses LastScript.
            // TryLoadScript's error text is shown on failure, or a fallback when it gives none.
            if (GUI.Button(bTou, GUIContent.none, GUIStyle.none))
            {
                string script = MagiaBeltState.LastScript;
                try
                {
                    if (p != null && p.m_customData != null && p.m_customData.TryGetValue(BeltSaveKey, out var stored) &&
                        !string.IsNullOrEmpty(stored)) script = stored;
                }
                catch (Exception _b) { MagiaLog.Site("MagiaBeltPanel.Load", _b); }
                if (MagiaBeltState.TryLoadScript(script, out var _err))
                    Msg("Wczytano schemat.");
                else
                    Msg(_err ?? "Brak schematu.");
            }
            // When nothing is selected, the handler first runs a pending sync, then retries the
            // lookup, and finally falls back to the effect of the belt's selected slot. Only when
            // all three fail does it ask the user to pick an effect.
            if (GUI.Button(bAct, GUIContent.none, GUIStyle.none))
            {
                if (sel == null && s_pendingOpenSync)
                    ApplyOpenSync(log: false);
                if (sel == null) sel = MagiaBeltCatalog.Get(s_selectedEffectId);
                if (sel == null)
                {
                    var cur = MagiaBeltState.Get(MagiaBeltState.Selected);
                    if (!string.IsNullOrEmpty(cur.EffectId))
                    {
                        s_selectedEffectId = cur.EffectId;
                        sel = MagiaBeltCatalog.Get(s_selectedEffectId);
                    }
                }
                if (sel != null)
                    DoActivate(sel);
                else
                    Msg("Wybierz efekt z listy");
            }
        }

        /// <summary>
        /// Places the pour button via MagiaBeltLayout.PourFooter from the outer panel rect, with k
        /// as the scale.
        /// </summary>
        internal static void DrawPourFooter(Rect panelOuter, float k) {
            DrawPourBlock(MagiaBeltLayout.PourFooter(panelOuter, k), k);
        }

        /// <summary>
        /// A null block reason means pouring is allowed. When it is not, the button is greyed out
        /// and shows two lines: the title, shrunk to fit, and the reason beneath it. On click, a
        /// blocked button only shows the reason; otherwise shift tries the whole pour and a plain
        /// click pours one Essence. A successful pour resets s_displayEssence so the bar jumps to
        /// the new value instead of easing.
        /// </summary>
        internal static void DrawPourBlock(Rect btn, float sc)
        {
            Player p = Player.m_localPlayer;
            int esCnt = MagiaEnchantLevels.EssenceCount(p);
            string blockReason = MagiaBeltState.PourBlockReason(p);
            bool canPour = blockReason == null;
            string label = "Wlej Esencję (masz " + esCnt + ")";

            var greenBtn = MagiaBeltAssets.BarGreen;
            if (Event.current != null && Event.current.type == EventType.Repaint) {
                if (greenBtn != null) {
                    GUI.color = canPour ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.85f);
                    GUI.DrawTexture(btn, greenBtn, ScaleMode.StretchToFill);
                    GUI.color = Color.white;
                } else {
                    GUI.color = canPour ? new Color(0.12f, 0.45f, 0.18f) : new Color(0.25f, 0.25f, 0.25f, 0.85f);
                    GUI.DrawTexture(btn, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
            }
            if (canPour)
            {
                FitBtnLabel(btn, label, sc);
            }
            else
            {
                float split = btn.y + btn.height * 0.42f;
                Rect titleR = new Rect(btn.x + 4f * sc, btn.y + 2f * sc, btn.width - 8f * sc, split - btn.y);
                Rect reasonR = new Rect(btn.x + 4f * sc, split, btn.width - 8f * sc, btn.yMax - split - 2f * sc);
                float baseSize = 16f;
                // At sc ≥ 1 the minimum is 9, and at sc = 0.5 it is max(6, 4.5) = 6, giving tries
                // of 16, 12.5 and 9 at full scale.
                float minSize = Mathf.Max(6f, 9f * Mathf.Min(1f, sc));
                float[] trySz = { baseSize, Mathf.Lerp(baseSize, minSize, 0.5f), minSize };
                GUIStyle pick = null;
                foreach (float sz in trySz) {
                    var s = Style(sz, sc, true);
                    s.alignment = TextAnchor.MiddleCenter;
                    s.clipping = TextClipping.Clip;
                    s.wordWrap = false;
                    float wv = MagiaEHoldRules.EstTextWidth(label, sz * sc);
                    // pick is set before the width test, so if no size fits, the smallest one
                    // tried is used.
                    pick = s;
                    if (wv <= titleR.width * 0.96f) break;
                }
                var col = GamePanelSkin.Text;
                // The title is dimmed to 75% of the skin text colour to mark the button as
                // unavailable.
                pick.normal.textColor = new Color(col.r * 0.75f, col.g * 0.75f, col.b * 0.75f, 1f);
                GamePanelSkin.Label(titleR, label, pick);

                var reasonStyle = Style(14f, sc, false);
                reasonStyle.alignment = TextAnchor.MiddleCenter;
                reasonStyle.clipping = TextClipping.Clip;
                reasonStyle.wordWrap = false;
                reasonStyle.normal.textColor = new Color(0.96f, 0.90f, 0.78f, 1f);
                GamePanelSkin.Label(reasonR, blockReason ?? "", reasonStyle);
            }
            if (GUI.Button(btn, GUIContent.none, GUIStyle.none))
            {
                if (!canPour)
                {
                    Msg(blockReason ?? "nie można wlać");
                    return;
                }
                bool wholePartial = Event.current != null && Event.current.shift;
                // When it fails, TryPourFromInventory's reason is shown, or a generic fallback
                // when it gives none.
                if (MagiaBeltState.TryPourFromInventory(p, wholePartial, out var reason))
                {
                    s_displayEssence = -1f;
                    Msg(wholePartial ? "Wlano Esencję (do pełna)." : "Wlano 1 Esencję.");
                }
                else Msg(reason ?? "nie udało się wlać");
            }
        }

        /// <summary>Pasek z tematem runicznym — most skaluje X, cała oprawa proporcjonalnie w Y.</summary>
        private static void DrawEssStrip(Rect frame, float sc, float ess, float cap, float drain, GUIStyle small,
            float panelLeft = 0f)
        {
            if (s_displayEssence < 0f)
                s_displayEssence = ess;
            // Smooth time 0.35 s with a maximum speed of 50 essence per second, in unscaled time.
            s_displayEssence = Mathf.SmoothDamp(s_displayEssence, ess, ref s_essenceAnimVel, 0.35f, 50f, Time.unscaledDeltaTime);

            var barTex = MagiaBeltAssets.EssBar;
            if (barTex == null)
            {
                float pad = 8f * sc;
                float barH = Mathf.Max(18f * sc, frame.height - 2f * pad);
                float barY = frame.y + (frame.height - barH) * 0.5f;
                float innerW = frame.width - 2f * pad;
                DrawCapsuleBar(new Rect(frame.x + pad, barY + (barH - Mathf.Min(22f * sc, barH * 0.72f)) * 0.5f, innerW, Mathf.Min(22f * sc, barH * 0.72f)),
                    sc, s_displayEssence, cap);
                return;
            }

            // For example, with frame height 40: h = 62, scale ≈ 0.163, leftW ≈ 58.7 and rightW =
            // 406 × 0.163 ≈ 66.3; the middle takes whatever width remains, at least 4·sc.
            float h = frame.height * 1.55f;
            float scale = h / EssBarSrcH;
            float leftW = EssBarLeftSrc * scale;
            float rightW = (EssBarSrcW - EssBarRightStart) * scale;
            // The bar may extend left of the frame by the smallest of its distance to the panel
            // edge, 40% of the left part and 40·sc, so it never crosses the panel's left side.
            float ox = Mathf.Max(0f, frame.x - panelLeft);
            float leftOver = Mathf.Min(ox, leftW * 0.4f, 40f * sc);
            float x0 = frame.x - leftOver;
            float midW = Mathf.Max(4f * sc, frame.xMax - x0 - leftW - rightW);
            float y0 = frame.y + (frame.height - h) * 0.5f;

            // Piecewise map from source x to screen x: the left part scales uniformly, the right
            // part is shifted past the stretched middle, and middle points map linearly. For
            // example, srcX = 1030 gives u = 0.5 and lands halfway along midW.
            float MapX(float srcX) {
                if (srcX <= EssBarLeftSrc)
                    return x0 + srcX * scale;
                if (srcX >= EssBarRightStart)
                    return x0 + leftW + midW + (srcX - EssBarRightStart) * scale;
                float u = (srcX - EssBarLeftSrc) / EssBarFillW;
                return x0 + leftW + u * midW;
            }
            float MapY(float srcY) { return y0 + srcY * scale; }

            // UV rects are fractions of the texture width with full height, so g normalizes source
            // pixels.
            float g = EssBarSrcW;
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(new Rect(x0, y0, leftW, h), barTex,
                    new Rect(0f, 0f, EssBarLeftSrc / g, 1f));
                GUI.DrawTextureWithTexCoords(new Rect(x0 + leftW, y0, midW, h), barTex,
                    new Rect(EssBarLeftSrc / g, 0f, EssBarFillW / g, 1f));
                GUI.DrawTextureWithTexCoords(new Rect(x0 + leftW + midW, y0, rightW, h), barTex,
                    new Rect(EssBarRightStart / g, 0f, (g - EssBarRightStart) / g, 1f));
            }

            // The fill spans from EssBarFillX to source x 1697, both inside the stretched region,
            // so its width follows midW.
            Rect fill = new Rect(
                MapX(EssBarFillX), MapY(EssBarFillY),
                MapX(1697f) - MapX(EssBarFillX),
                EssBarFillH * scale);
            DrawEssFill(fill, sc, s_displayEssence, cap);

            // The readout window runs from EssBarCostX to 66 source px before the right edge; both
            // lie in the unstretched right part.
            Rect cost = new Rect(
                MapX(EssBarCostX), MapY(EssBarCostY),
                MapX(EssBarSrcW - 66f) - MapX(EssBarCostX),
                EssBarCostH * scale);
            // The text area is inset by 5% of the window width, at least 3·sc.
            float ci = Mathf.Max(3f * sc, cost.width * 0.05f);
            var inner = new Rect(cost.x + ci, cost.y + ci, cost.width - 2f * ci, cost.height - 2f * ci);
            string drainTxt = FormatEssDrain(drain);
            float stateFont = 15f;
            var stateSt = Style(stateFont, sc, true);
            stateSt.alignment = TextAnchor.MiddleCenter;
            // Unlike the estimate-based fitting elsewhere, this uses CalcSize on the real style,
            // dropping the font 1 step at a time from 15 down to 8 until the text fits 96% of the
            // width.
            while (stateFont > 8f && stateSt.CalcSize(new GUIContent(drainTxt)).x > inner.width * 0.96f) {
                stateFont -= 1f;
                stateSt = Style(stateFont, sc, true);
                stateSt.alignment = TextAnchor.MiddleCenter;
            }
            // Dark copies at four 1-px offsets form an outline behind the light text for
            // readability over the texture.
            float o = Mathf.Max(1f * sc, 1f);
            stateSt.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            foreach (var d in new[] { new Vector2(o, 0), new Vector2(-o, 0), new Vector2(0, o), new Vector2(0, -o) })
                GamePanelSkin.Label(new Rect(inner.x + d.x, inner.y + d.y, inner.width, inner.height), drainTxt, stateSt);
            stateSt.normal.textColor = new Color(0.95f, 0.93f, 0.86f, 1f);
            GamePanelSkin.Label(inner, drainTxt, stateSt);
        }

        /// <summary>
        /// Rounds to two decimals, formats with the invariant culture and swaps the point for a
        /// comma: 1.237 → "1,24/min" and 2.0 → "2/min".
        /// </summary>
        private static string FormatEssDrain(float drain) {
            float sv = Mathf.Round(drain * 100f) / 100f;
            return sv.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + "/min";
        }

        /// <summary>
        /// Paints only on Repaint and draws nothing when the texture is missing; the caller handles
        /// the click separately.
        /// </summary>
        private static void DrawScriptButton(Rect btn, Texture2D tex)
        {
            if (tex == null || Event.current == null || Event.current.type != EventType.Repaint)
                return;
            GUI.color = Color.white;
            GUI.DrawTexture(btn, tex, ScaleMode.StretchToFill);
        }

        /// <summary>
        /// t = ess / cap clamped to 0..1, and 0 when cap ≤ 0.01; for example, 30 / 120 gives a fill
        /// a quarter of the width. Inside a GUI group the fill is 16 horizontal bands shading from
        /// light gold at the top to amber at the bottom. A 10% top highlight and a moving shimmer
        /// follow. The value text is then drawn across the whole fill rect, whatever the fill
        /// level. Rects under 2 px return before anything is drawn, text included.
        /// </summary>
        private static void DrawEssFill(Rect fill, float sc, float ess, float cap)
        {
            if (fill.width < 2f || fill.height < 2f) return;
            float t = cap > 0.01f ? Mathf.Clamp01(ess / cap) : 0f;
            float fillW = fill.width * t;
            if (Event.current != null && Event.current.type == EventType.Repaint && fillW > 0.5f)
            {
                // BeginGroup makes the drawing below use coordinates local to the fill rect, and
                // clips to it.
                GUI.BeginGroup(fill);
                int colS = 16;
                for (int i = 0; i < colS; i++)
                {
                    float u0 = i / (float)colS, u1 = (i + 1) / (float)colS;
                    float tm = (u0 + u1) * 0.5f;
                    GUI.color = Color.Lerp(new Color(1f, 0.88f, 0.45f, 0.94f), new Color(0.72f, 0.42f, 0.10f, 0.94f), tm);
                    // Each band is 0.5 px taller than its share so rounding leaves no gaps between
                    // bands.
                    float yTop = fill.height * u0, hSeg = fill.height * (u1 - u0) + 0.5f;
                    GUI.DrawTexture(new Rect(0f, yTop, fillW, hSeg), Texture2D.whiteTexture);
                }
                GUI.color = new Color(1f, 0.95f, 0.75f, 0.18f);
                GUI.DrawTexture(new Rect(0f, 0f, fillW, fill.height * 0.1f), Texture2D.whiteTexture);
                float shimmerP = MagiaBeltLayout.ShimmerT(Time.unscaledTime);
                float sw = Mathf.Max(28f * sc, fillW * 0.36f);
                // shimmerX runs from −sw/2 at phase 0 to fillW + sw/2 at phase 1, so the band
                // enters and leaves fully outside the fill.
                float shimmerX = (fillW + sw) * shimmerP - sw * 0.5f;
                int shimmerS = 28;
                for (int i = 0; i < shimmerS; i++)
                {
                    float tm = (i + 0.5f) / shimmerS;
                    // dist is 0 at the band's edges and 1 at its centre, then smoothstepped, so
                    // alpha peaks at 0.18 mid-band.
                    float dist = Mathf.Min(tm, 1f - tm) * 2f;
                    dist = dist * dist * (3f - 2f * dist);
                    float a = 0.18f * dist;
                    // Slices that are almost invisible are skipped, and the clamp below crops each
                    // slice to the visible 0..fillW range.
                    if (a < 0.008f) continue;
                    float u0 = i / (float)shimmerS, u1 = (i + 1) / (float)shimmerS;
                    float sx0 = shimmerX - sw * 0.5f + sw * u0;
                    float sx1 = shimmerX - sw * 0.5f + sw * u1;
                    float x0 = Mathf.Max(0f, sx0), x1 = Mathf.Min(fillW, sx1);
                    if (x1 <= x0) continue;
                    GUI.color = new Color(1f, 0.98f, 0.85f, a);
                    GUI.DrawTexture(new Rect(x0, 0f, x1 - x0, fill.height), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;
                GUI.EndGroup();
            }
            // Shows the real ess, not the eased value passed in by callers, with one decimal and a
            // comma, for example "37,5 / 120".
            string vs = ess.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " / " + cap.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
            var vSt = Style(16f, sc, true);
            vSt.alignment = TextAnchor.MiddleCenter;
            float o = Mathf.Max(1f * sc, 1f);
            vSt.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            foreach (var d in new[] { new Vector2(o, 0), new Vector2(-o, 0), new Vector2(0, o), new Vector2(0, -o) })
                GamePanelSkin.Label(new Rect(fill.x + d.x, fill.y + d.y, fill.width, fill.height), vs, vSt);
            vSt.normal.textColor = new Color(1f, 0.98f, 0.92f, 1f);
            GamePanelSkin.Label(fill, vs, vSt);
        }

        /// <summary>
        /// Fallback bar used when the EssBar texture is missing: a tan border, a dark inner rect
        /// and a flat amber fill of width inner × t. It uses the same cap guard and value text as
        /// DrawEssFill.
        /// </summary>
        private static void DrawCapsuleBar(Rect bar, float sc, float ess, float cap)
        {
            GUI.color = new Color(0.62f, 0.48f, 0.26f, 1f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            var inner = new Rect(bar.x + 1.5f * sc, bar.y + 1.5f * sc, bar.width - 3f * sc, bar.height - 3f * sc);
            GUI.color = new Color(0.04f, 0.05f, 0.07f, 1f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture);
            float t = cap > 0.01f ? Mathf.Clamp01(ess / cap) : 0f;
            float fillW = inner.width * t;
            // Fills under 1 px are not drawn.
            if (fillW > 1f)
            {
                GUI.color = new Color(0.9f, 0.65f, 0.2f, 1f);
                GUI.DrawTexture(new Rect(inner.x, inner.y, fillW, inner.height), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            string vs = ess.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " / " + cap.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
            var vSt = Style(16f, sc, true);
            vSt.alignment = TextAnchor.MiddleCenter;
            float o = Mathf.Max(1f * sc, 1f);
            vSt.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            foreach (var d in new[] { new Vector2(o, 0), new Vector2(-o, 0), new Vector2(0, o), new Vector2(0, -o) })
                GamePanelSkin.Label(new Rect(bar.x + d.x, bar.y + d.y, bar.width, bar.height), vs, vSt);
            vSt.normal.textColor = new Color(0.98f, 0.95f, 0.88f, 1f);
            GamePanelSkin.Label(bar, vs, vSt);
        }

        /// <summary>
        /// Forwards to DrawEssStrip with zero drain and no left overhang.
        /// </summary>
        private static void DrawFramedBar(Rect frame, float sc, float ess, float cap, string label,
            GUIStyle small, GUIStyle body)
        {
            DrawEssStrip(frame, sc, ess, cap, 0f, small, 0f);
        }

        /// <summary>
        /// Framed box with a small rune glyph and a total-drain line, vertically centred. The line
        /// height is the larger of the icon and 1.3× the text size.
        /// </summary>
        private static void DrawFramedDrain(Rect frame, float sc, float drain, GUIStyle small, GUIStyle body)
        {
            GUI.color = new Color(0.42f, 0.32f, 0.16f, 0.98f);
            GUI.DrawTexture(frame, Texture2D.whiteTexture);
            var inner = new Rect(frame.x + 3f * sc, frame.y + 3f * sc, frame.width - 6f * sc, frame.height - 6f * sc);
            GUI.color = new Color(0.04f, 0.04f, 0.05f, 0.96f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Unlike FormatEssDrain, this line uses the current culture's number format.
            string line = "ŁĄCZNE ZUŻYCIE: " + drain.ToString("0.##") + " / min";
            float pad10 = 10f * sc;
            float iconSz = Mathf.Min(inner.height * 0.4f, 18f * sc);
            float topPad = (inner.height - Mathf.Max(iconSz, 16f * sc * 1.3f)) * 0.5f;
            float lineH = Mathf.Max(iconSz, 16f * sc * 1.3f);

            DrawRuneIcon(new Rect(inner.x + pad10, inner.y + topPad + (lineH - iconSz) * 0.5f, iconSz, iconSz), 8, sc, false, false);

            Rect lineR = new Rect(inner.x + pad10 + iconSz + 8f * sc, inner.y + topPad,
                inner.width - pad10 - iconSz - 8f * sc - pad10, lineH);
            var dSt = Style(16f, sc, false);
            dSt.alignment = TextAnchor.MiddleLeft;
            GamePanelSkin.Label(lineR, line, dSt);
        }

        /// <summary>
        /// An effect counts as active when SlotEffectIsOn finds it on, given the selected slot,
        /// every slot's effect id and which slots are on with the same rune and effect.
        /// </summary>
        private static bool IsEffectActive(MagiaBeltEffectDef def)
        {
            if (def == null) return false;
            int slot = MagiaBeltState.Selected;
            var effIds = new string[7];
            var anyOn = new bool[7];
            for (int i = 0; i < 7; i++) {
                var sl = MagiaBeltState.Get(i);
                effIds[i] = sl.EffectId ?? "";
                anyOn[i] = sl.On && sl.Rune == (byte)def.Rune && sl.EffectId == def.Id;
            }
            return MagiaBeltActivateRules.SlotEffectIsOn(slot, def.Id, effIds, anyOn);
        }

        /// <summary>
        /// Resolves the target slot from the current selection and the belt contents. If that slot
        /// already holds this rune and effect, the click toggles it and returns. Otherwise it sets
        /// the rune when it differs, sets the effect and switches the slot on, then flushes and
        /// browses the effect's rune. A failing SetEffect stops before anything is flushed or
        /// switched on.
        /// </summary>
        private static void DoActivate(MagiaBeltEffectDef def)
        {
            if (def == null)
            {
                Msg("Brak efektu");
                return;
            }

            int runeByte = (byte)def.Rune;
            int selWas = MagiaBeltState.Selected;
            var runes = new int[7];
            var effs = new string[7];
            for (int i = 0; i < 7; i++) {
                var sk = MagiaBeltState.Get(i);
                runes[i] = sk.Rune;
                effs[i] = sk.EffectId ?? "";
            }
            // ResolveSlot decides which of the seven slots receives the effect; AllowsGap then
            // rejects an unusable result.
            int tgt = MagiaBeltActivateRules.ResolveSlot(selWas, runes, effs, def.Id);
            if (!MagiaBeltActivateRules.AllowsGap(tgt, 7))
            {
                Msg("Zły slot");
                return;
            }
            MagiaBeltState.Selected = tgt;
            var st = MagiaBeltState.Get(tgt);
            // MagiaLog.Once keys on the effect id, so each effect's activation is logged at most
            // once; the log line is guarded like the others.
            try {
                MagiaLog.Once(MagiaRunicznaPlugin.Log,
                    "692-rune.act." + def.Id,
                    "[692-rune] activate id=" + def.Id +
                    " resolveSlot=" + tgt + " selectedWas=" + selWas +
                    " on=" + st.On +
                    " btn=" + MagiaBeltActivateRules.ActivateButtonLabel(st.On && st.EffectId == def.Id), LogLevel.Info);
            }
            catch (Exception _b) { MagiaLog.Site("692-rune", _b); }
            // Pressing the button again on an already-assigned effect turns the slot off or on
            // rather than reassigning it.
            if (st.Rune == runeByte && st.EffectId == def.Id)
            {
                MagiaBeltState.Toggle(tgt);
                MagiaBeltState.Flush();
                TriggerActPulse();
                bool on = MagiaBeltState.Get(tgt).On;
                Msg((on ? "Aktywowano: " : "Dezaktywowano: ") + def.Name + " (slot " + (tgt + 1) + ")");
                return;
            }
            // SetRune is called only when the rune differs.
            if (st.Rune != runeByte)
            {
                MagiaBeltState.SetRune(tgt, runeByte);
            }

            if (!MagiaBeltState.SetEffect(tgt, def.Id, out var err))
            {
                Msg(err ?? "Nie można ustawić efektu");
                return;
            }
            // Toggle is used only when the slot is off, so this path leaves the slot on.
            if (!MagiaBeltState.Get(tgt).On)
                MagiaBeltState.Toggle(tgt);
            MagiaBeltState.Flush();
            s_browseRune = runeByte;
            TriggerActPulse();
            Msg("Aktywowano: " + def.Name + " → slot " + (tgt + 1));
        }

        /// <summary>
        /// Used by the activate path and the all-toggle so DrawBottom plays its 0.28 s size pulse.
        /// </summary>
        private static void TriggerActPulse()
        {
            s_actPulseUntil = Time.unscaledTime + 0.28f;
        }

        /// <summary>
        /// Draws one key/value row and advances y. The key column is min(140·sc, 48% of w), and the
        /// value starts after a 16·sc gap with the rest of the width, at least 8. For example, at
        /// sc = 1 and w = 300: kw = 140, the value is 144 wide, and y grows by 26 + 7 = 33.
        /// </summary>
        private static void DrawKV(float x, ref float y, float w, string k, string v, GUIStyle small, float sc)
        {
            float kw = Mathf.Min(140f * sc, w * 0.48f);
            float gap = 16f * sc;
            float rowH = 26f * sc;
            var keyS = new GUIStyle(small);
            keyS.normal.textColor = NeutralListText();
            keyS.clipping = TextClipping.Overflow;
            keyS.alignment = TextAnchor.MiddleLeft;
            keyS.padding = new RectOffset(0, 0, 2, 4);
            var valS = new GUIStyle(small);
            valS.normal.textColor = NeutralListText();
            valS.clipping = TextClipping.Overflow;
            valS.alignment = TextAnchor.MiddleLeft;
            valS.padding = new RectOffset(0, 0, 2, 4);
            GamePanelSkin.Label(new Rect(x, y, kw, rowH), k, keyS);
            GamePanelSkin.Label(new Rect(x + kw + gap, y, Mathf.Max(8f, w - kw - gap), rowH), v, valS);
            y += rowH + 7f * sc;
        }

        private static string LoreFor(int rune) { return MagiaBeltRuneLore.For(rune); }

        /// <summary>
        /// Same format as DetailCost: per-use costs read "/ użycie" and every other kind reads "/
        /// min", for example 0.5 → "0,5 / użycie".
        /// </summary>
        private static string ShortCost(MagiaBeltEffectDef e)
        {
            if (e == null) return "";
            var s = MagiaBeltRules.EffectiveCost(e).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
            return e.CostKind == MagiaBeltCostKind.PerProc ? s + " / użycie" : s + " / min";
        }

        private static string DetailCost(MagiaBeltEffectDef e)
        {
            if (e == null) return "";
            var s = MagiaBeltRules.EffectiveCost(e).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
            return e.CostKind == MagiaBeltCostKind.PerProc ? s + " / użycie" : s + " / min";
        }

        /// <summary>
        /// Newlines become spaces; text longer than max keeps max − 1 characters plus "…", so a
        /// 15-character string with max 10 becomes 9 characters and the ellipsis.
        /// </summary>
        private static string OneLine(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('\n', ' ');
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Removes only "**" bold markers; other markdown stays as text.
        /// </summary>
        private static string StripMd(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("**", ""); }

        /// <summary>
        /// The margin comes from the width on all four sides, so a 200×100 rect at 0.1 becomes
        /// 160×60.
        /// </summary>
        private static Rect Inset(Rect r, float frac)
        {
            float m = r.width * frac;
            return new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m);
        }

        /// <summary>
        /// The gold shared by the rail selection, the large detail glyphs and, through
        /// BeltPlayerColor, the belt selection glow.
        /// </summary>
        private static Color PanelGold() { return new Color(1f, 0.78f, 0.35f, 1f); }

        private static Color NeutralListText() { return new Color(0.92f, 0.86f, 0.72f, 1f); }

        private static Color BeltPlayerColor() { return PanelGold(); }

        private static Color SelectedGlyphGold() { return new Color(1f, 0.93f, 0.70f, 1f); }

        /// <summary>
        /// Glow texture built lazily once and reused. Each pixel's alpha is (1 − d)², where d is
        /// the distance from centre 31.5 divided by the radius, and it is zero outside the circle.
        /// The centre pixel (31, 31) gets d ≈ 0.022 and alpha byte 243, and the corners get 0.
        /// Apply(false, true) uploads without mipmaps and drops the CPU copy of the pixels.
        /// </summary>
        private static Texture2D s_radialGlow;
        private static Texture2D RadialGlowTex()
        {
            if (s_radialGlow != null)
                return s_radialGlow;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "MR_beltGlow"
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            s_radialGlow = tex;
            var px = new Color32[64 * 64];
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / (c + 0.001f);
                    float a = d >= 1f ? 0f : Mathf.Clamp01((1f - d) * (1f - d));
                    byte al = (byte)(a * 255f);
                    px[y * 64 + x] = new Color32(255, 255, 255, al);
                }
            }
            s_radialGlow.SetPixels32(px);
            s_radialGlow.Apply(false, true);
            return s_radialGlow;
        }

        /// <summary>
        /// Paints only on Repaint. The glow is inset by max(3·sc, 16% of the width) and drawn at
        /// alpha 0.5 + 0.12 × pulse, clamped to 0..1, restoring GUI.color afterwards.
        /// </summary>
        private static void DrawBeltRingGlow(Rect slot, float sc, Color gold, float pulse)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return;
            var prev = GUI.color;
            float m = Mathf.Max(3f * sc, slot.width * 0.16f);
            var r = new Rect(slot.x + m, slot.y + m, slot.width - 2f * m, slot.height - 2f * m);
            float a = 0.5f + 0.12f * pulse;
            GUI.color = new Color(gold.r, gold.g, gold.b, Mathf.Clamp01(a));
            GUI.DrawTexture(r, RadialGlowTex(), ScaleMode.StretchToFill);
            GUI.color = prev;
        }

        /// <summary>Miękka poświata wokół elementu z cienką obwódką.</summary>
        private static void DrawSoftSelect(Rect r, float sc, Color tint)
        {
            var prev = GUI.color;
            GUI.color = new Color(tint.r, tint.g, tint.b, 0.08f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            float m = Mathf.Max(1f * sc, 1f);
            GUI.color = new Color(tint.r, tint.g, tint.b, 0.35f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, m), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - m, r.width, m), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, m, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - m, r.y, m, r.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Tries sizes 16, the midpoint and the minimum, keeping the first whose estimated width
        /// fits 96% of the rect, or the smallest otherwise. Empty text or rects under 2 px draw
        /// nothing.
        /// </summary>
        private static void FitBtnLabel(Rect r, string text, float sc) {
            if (string.IsNullOrEmpty(text) || r.width < 2f) return;
            float baseSize = 16f;
            float minSize = Mathf.Max(6f, 9f * Mathf.Min(1f, sc));
            float[] trySz = { baseSize, Mathf.Lerp(baseSize, minSize, 0.5f), minSize };
            GUIStyle pick = null;
            foreach (float sz in trySz) {
                var bsty = Style(sz, sc, true);
                bsty.alignment = TextAnchor.MiddleCenter;
                bsty.clipping = TextClipping.Clip;
                bsty.wordWrap = false;
                float w = MagiaEHoldRules.EstTextWidth(text, sz * sc);
                pick = bsty;
                if (w <= r.width * 0.96f) break;
            }
            GamePanelSkin.Label(r, text, pick);
        }

        /// <summary>Ikona runy w kolorze, z ciemnym obrysem i opcjonalną poświatą.</summary>
        private static void DrawRuneIconTinted(Rect r, int rune, float sc, Color col, bool glow)
        {
            MagiaRuneId id = (MagiaRuneId)(byte)Mathf.Clamp(rune, 0, 23);
            var tex = MagiaRuneGlyphs.TextureWhite(id);
            if (tex == null) return;
            var srcUv = MagiaRuneGlyphs.InkUvWhite(id);
            MagiaPasGlyphFitRules.FitDest(r.x, r.y, r.width, r.height,
                srcUv.x, srcUv.y, srcUv.xMax, srcUv.yMax, 0.6f,
                out var dx, out var dy, out var dw, out var dh);
            var inner = new Rect(dx, dy, dw, dh);
            var prevC = GUI.color;
            if (glow)
            {
                for (int pass = 2; pass >= 1; pass--)
                {
                    // Outer pass first: margins 2.1·sc and 1.05·sc at alpha 0.18 and 0.09.
                    float m = pass * 1.05f * sc;
                    GUI.color = new Color(col.r, col.g, col.b, 0.09f * pass);
                    GUI.DrawTextureWithTexCoords(new Rect(inner.x - m, inner.y - m, inner.width + 2f * m, inner.height + 2f * m), tex, srcUv);
                }
            }
            float stroke = Mathf.Max(1.2f * sc, 1.5f);
            GUI.color = new Color(0.04f, 0.03f, 0.02f, 0.95f);
            for (int k = 0; k < 8; k++)
            {
                float ox = 0f, oy = 0f;
                switch (k)
                {
                    case 0: ox = -stroke; break;
                    case 1: ox = stroke; break;
                    case 2: oy = -stroke; break;
                    case 3: oy = stroke; break;
                    case 4: ox = -stroke; oy = -stroke; break;
                    case 5: ox = stroke; oy = -stroke; break;
                    case 6: ox = -stroke; oy = stroke; break;
                    case 7: ox = stroke; oy = stroke; break;
                }
                GUI.DrawTextureWithTexCoords(new Rect(inner.x + ox, inner.y + oy, inner.width, inner.height), tex, srcUv);
            }
            GUI.color = col;
            GUI.DrawTextureWithTexCoords(inner, tex, srcUv);
            GUI.color = prevC;
        }

        /// <summary>
        /// Draws a glyph from MagiaBookExtras with ScaleMode.ScaleToFit, always in panel gold. It
        /// has the same eight-direction outline and an optional three-pass glow with margins of
        /// 6.6, 4.4 and 2.2·sc. With inset set, the glyph is shrunk by 14% of the width on each
        /// side.
        /// </summary>
        private static void DrawRuneIcon(Rect r, int rune, float sc, bool inset, bool glow = true)
        {
            var tex = MagiaBookExtras.GetGlyph(rune);
            if (tex == null)
                return;
            float pad = inset ? r.width * 0.14f : 0f;
            var inner = new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
            var gold = PanelGold();
            var prevC = GUI.color;
            if (glow)
            {
                for (int pass = 3; pass >= 1; pass--)
                {
                    float m = pass * 2.2f * sc;
                    GUI.color = new Color(gold.r, gold.g, gold.b, 0.12f * pass);
                    GUI.DrawTexture(new Rect(inner.x - m, inner.y - m, inner.width + 2f * m, inner.height + 2f * m), tex, ScaleMode.ScaleToFit);
                }
            }
            float stroke = Mathf.Max(1.2f * sc, 1.5f);
            GUI.color = new Color(0.04f, 0.03f, 0.02f, 0.95f);
            for (int k = 0; k < 8; k++)
            {
                float ox = 0f, oy = 0f;
                switch (k)
                {
                    case 0: ox = -stroke; break;
                    case 1: ox = stroke; break;
                    case 2: oy = -stroke; break;
                    case 3: oy = stroke; break;
                    case 4: ox = -stroke; oy = -stroke; break;
                    case 5: ox = stroke; oy = -stroke; break;
                    case 6: ox = -stroke; oy = stroke; break;
                    case 7: ox = stroke; oy = stroke; break;
                }
                GUI.DrawTexture(new Rect(inner.x + ox, inner.y + oy, inner.width, inner.height), tex, ScaleMode.ScaleToFit);
            }
            GUI.color = gold;
            GUI.DrawTexture(inner, tex, ScaleMode.ScaleToFit);
            GUI.color = prevC;
        }

        /// <summary>Statyczny kafel kamienia — bez sinusoidalnych pasów.</summary>
        private static void DrawStoneTile(Rect r, float sc)
        {
            GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.94f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.11f, 0.09f, 0.07f, 0.35f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, r.height * 0.45f), Texture2D.whiteTexture);
            GUI.color = new Color(0.03f, 0.025f, 0.02f, 0.4f);
            GUI.DrawTexture(new Rect(r.x, r.y + r.height * 0.55f, r.width, r.height * 0.45f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// A faint amber fill, edge bands shortened by the glow size at each end, square corner
        /// chips of 1.1× glow, and a soft strip just outside the top and bottom edges. GUI.color is
        /// restored at the end.
        /// </summary>
        private static void DrawAmberSelect(Rect r, float sc)
        {
            var prev = GUI.color;
            float glow = Mathf.Max(5f * sc, 5f);
            float band = Mathf.Max(1.5f * sc, 1.5f);
            GUI.color = new Color(1f, 0.72f, 0.28f, 0.10f);
            GUI.DrawTexture(new Rect(r.x + glow * 0.35f, r.y + glow * 0.35f, r.width - glow * 0.7f, r.height - glow * 0.7f), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.78f, 0.35f, 0.72f);
            GUI.DrawTexture(new Rect(r.x + glow, r.y, r.width - 2f * glow, band), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x + glow, r.yMax - band, r.width - 2f * glow, band), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y + glow, band, r.height - 2f * glow), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - band, r.y + glow, band, r.height - 2f * glow), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.78f, 0.35f, 0.55f);
            float chip = glow * 1.1f;
            GUI.DrawTexture(new Rect(r.x, r.y, chip, chip), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - chip, r.y, chip, chip), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - chip, chip, chip), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - chip, r.yMax - chip, chip, chip), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.70f, 0.25f, 0.14f);
            float spread = 3f * sc;
            GUI.DrawTexture(new Rect(r.x + glow - spread, r.y - spread, r.width - 2f * (glow - spread), spread), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x + glow - spread, r.yMax, r.width - 2f * (glow - spread), spread), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private static void DrawGoldBorder(Rect r, float sc)
        {
            // Border thickness is 2·sc, at least 2 px; a faint halo twice that thick is added only
            // above and below.
            float T = Mathf.Max(2f * sc, 2f);
            var gold = new Color(1f, 0.72f, 0.28f, 0.95f);
            var prev = GUI.color;
            GUI.color = gold;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, T), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - T, r.width, T), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, T, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - T, r.y, T, r.height), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.85f, 0.4f, 0.3f);
            float g = T * 2f;
            GUI.DrawTexture(new Rect(r.x - g, r.y - g, r.width + 2f * g, g), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - g, r.yMax, r.width + 2f * g, g), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private static void DrawDimBorder(Rect r, float sc)
        {
            // A one-pixel (scaled) muted frame used around the glyph box and the effect box in
            // DrawDetail.
            float T = Mathf.Max(1f * sc, 1f);
            var c = new Color(0.35f, 0.30f, 0.22f, 0.7f);
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, T), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - T, r.width, T), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, T, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - T, r.y, T, r.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Tries the preferred size, the midpoint and the minimum, keeping the first whose
        /// estimated line count at r.width is within maxLines. If even the minimum fails, it uses
        /// that size with text cut by EllipsisLines. Only the bold flag of preferred is used for
        /// the replacement styles; their colour and other settings come from the shared cached
        /// Style instance of that size.
        /// </summary>
        private static void FitLabelLeft(Rect r, string text, GUIStyle preferred, float preferSize, float minSize,
            float sc, int maxLines)
        {
            if (string.IsNullOrEmpty(text) || r.height < 2f) return;
            float[] trySz = { preferSize, Mathf.Lerp(preferSize, minSize, 0.5f), minSize };
            GUIStyle pick = preferred;
            string disp = text;
            for (int i = 0; i < trySz.Length; i++)
            {
                // Style returns a shared cached instance, so the wrap, alignment and clipping set
                // here stay on it for every later caller of the same size and weight.
                var st = Style(trySz[i], sc, preferred != null && preferred.fontStyle == FontStyle.Bold);
                st.wordWrap = true;
                st.alignment = TextAnchor.UpperLeft;
                st.clipping = TextClipping.Clip;
                Func<string, float> width = s => MagiaEHoldRules.EstTextWidth(s, trySz[i] * sc);
                int nl = MagiaTextFitRules.Lines(text, width, r.width);
                if (nl <= maxLines)
                {
                    pick = st;
                    disp = text;
                    break;
                }
                if (i == trySz.Length - 1)
                {
                    pick = st;
                    disp = EllipsisLines(text, width, r.width, maxLines);
                }
            }
            pick.alignment = TextAnchor.UpperLeft;
            GamePanelSkin.Label(r, disp, pick);
        }

        /// <summary>
        /// Same search as FitLabelLeft, except a size also needs every single word to fit the width
        /// (WordsFit), and the alignment is left as the cached style has it.
        /// </summary>
        private static void FitLabel(Rect r, string text, GUIStyle preferred, float preferSize, float minSize,
            float sc, int maxLines)
        {
            if (string.IsNullOrEmpty(text) || r.height < 2f) return;
            float[] trySz = { preferSize, Mathf.Lerp(preferSize, minSize, 0.5f), minSize };
            GUIStyle pick = preferred;
            string disp = text;
            for (int i = 0; i < trySz.Length; i++)
            {
                var st = Style(trySz[i], sc, preferred.fontStyle == FontStyle.Bold);
                st.wordWrap = true;
                st.clipping = TextClipping.Clip;
                Func<string, float> width = s => MagiaEHoldRules.EstTextWidth(s, trySz[i] * sc);
                int nl = MagiaTextFitRules.Lines(text, width, r.width);
                bool ok = nl <= maxLines && MagiaTextFitRules.WordsFit(text, width, r.width);
                if (ok)
                {
                    pick = st;
                    disp = text;
                    break;
                }
                if (i == trySz.Length - 1)
                {
                    pick = st;
                    disp = EllipsisLines(text, width, r.width, maxLines);
                }
            }
            GamePanelSkin.Label(r, disp, pick);
        }

        /// <summary>
        /// Greedy word wrap by the width function, stopping once maxLines lines are complete; a
        /// word wider than maxW still becomes a line of its own. If the full text needs more than
        /// maxLines, the last kept line gets " …" appended and words are trimmed off until it fits.
        /// For example, text needing 3 lines with maxLines 2 keeps the first two lines and ends the
        /// second with the ellipsis.
        /// </summary>
        private static string EllipsisLines(string text, Func<string, float> width, float maxW, int maxLines)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var words = text.Replace('\n', ' ').Split(' ');
            var lines = new List<string>();
            var cur = "";
            foreach (var w in words)
            {
                string cand = cur.Length == 0 ? w : cur + " " + w;
                if (width(cand) <= maxW)
                    cur = cand;
                else
                {
                    if (cur.Length > 0) lines.Add(cur);
                    cur = w;
                    if (lines.Count >= maxLines) break;
                }
            }
            if (lines.Count < maxLines && cur.Length > 0) lines.Add(cur);
            while (lines.Count > maxLines) lines.RemoveAt(lines.Count - 1);
            if (MagiaTextFitRules.Lines(text, width, maxW) > maxLines && lines.Count > 0) {
                var last = lines[lines.Count - 1];
                lines[lines.Count - 1] = MagiaTextFitRules.EllipsisWords(last + " …",
                    t => width(t) <= maxW);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns a style cached by pixel size and weight: the key is size shifted left by two,
        /// with the low bit set for bold, so size 20 gives 80 and size 20 bold gives 81. Callers
        /// get the shared instance, so colour or alignment they change carries over to later users
        /// of the same key. Outside a GUI pass with no skin it returns GUIStyle.none without
        /// caching.
        /// </summary>
        private static GUIStyle Style(float u, float sc, bool bold)
        {
            int size = GamePanelSkin.Size(u, sc);
            long key = ((long)size << 2) | (bold ? 1L : 0L);
            GUIStyle cached;
            // A cached entry whose name is "StyleNotFound" is not reused and gets rebuilt below.
            if (s_styleCache.TryGetValue(key, out cached) && cached != null && cached.name != "StyleNotFound")
                return cached;
            if (GUI.skin == null || GUI.skin.label == null) return GUIStyle.none;
            var st = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                wordWrap = true,
                clipping = TextClipping.Clip,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(0, 0, 1, 4),
            };
            // Bold uses TitleFont when present, and otherwise falls through to BodyFont like
            // regular text.
            if (bold && GamePanelSkin.TitleFont != null)
                st.font = GamePanelSkin.TitleFont;
            else if (GamePanelSkin.BodyFont != null)
                st.font = GamePanelSkin.BodyFont;
            st.normal.textColor = GamePanelSkin.Text;
            s_styleCache[key] = st;
            return st;
        }

        private static readonly Dictionary<long, GUIStyle> s_styleCache = new Dictionary<long, GUIStyle>(32);

        /// <summary>
        /// Caches one centred copy per source style instance, so Centered(small) returns the same
        /// object each frame, and colour changes made to it persist.
        /// </summary>
        private static GUIStyle Centered(GUIStyle src)
        {
            if (src == null) return src;
            GUIStyle st;
            if (s_centered.TryGetValue(src, out st) && st != null) return st;
            st = new GUIStyle(src) { alignment = TextAnchor.MiddleCenter };
            s_centered[src] = st;
            return st;
        }

        /// <summary>
        /// Caches one copy per source style with a muted grey text colour, built the same way as
        /// Centered.
        /// </summary>
        private static GUIStyle Grey(GUIStyle src)
        {
            if (src == null) return src;
            GUIStyle st;
            if (s_grey.TryGetValue(src, out st) && st != null) return st;
            st = new GUIStyle(src);
            st.normal.textColor = new Color(0.55f, 0.52f, 0.48f, 1f);
            s_grey[src] = st;
            return st;
        }

        private static readonly Dictionary<GUIStyle, GUIStyle> s_centered =
            new Dictionary<GUIStyle, GUIStyle>(16);
        private static readonly Dictionary<GUIStyle, GUIStyle> s_grey =
            new Dictionary<GUIStyle, GUIStyle>(16);
    }
}
