// Grimuar: elementy UI, ikony runy i glify (G0). Partial: GrimuarUI.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the immediate-mode GUI pieces of the grimoire's rune page: the action bar under a
        /// rune card, the detail tabs and their scrolling content, the summons panel, and small
        /// texture helpers. DrawRuneActions works in one of two modes. When the book item is
        /// disabled, it shows a direct grant with a level picker kept in _grantLevel across frames.
        /// Otherwise it reads the saved unlock state and offers a paid unlock, with the cost text
        /// shown on the button. DrawDetailTabContent and MeasureDetailTab walk the same sections
        /// with the same spacing, so the measured height matches what is drawn. Fit956 shrinks the
        /// font of one reused style so single-line text fits its rect, and EnsureIcons builds the
        /// icon arrays lazily, retrying on the next call after a failure.
        /// </summary>
        void DrawRuneActions(Rect bar, RuneCard card)
        {
            GUI.DrawTexture(bar, _panelBg);
            DrawBorder(bar, 1f, _silverDim);

            // Grant mode: no book state is read here, and the chosen level is passed straight to
            // TryGrantRune.
            if (!MagiaBookItem.IsEnabled)
            {
                // The label width is taken from the TutWallY constant, so the level buttons start
                // right after it.
                const float labelW = TutWallY;
                GUI.Label(new Rect(bar.x + 18f, bar.y, labelW, bar.height), "Odblokowanie runy", _barLabel);

                const float lvlW = 78f, lvlH = 52f;
                float lvlX0 = bar.x + 18f + labelW;
                float lvlY = bar.y + (bar.height - lvlH) / 2f;
                // Four level buttons spaced lvlW + 12 apart; for example, L3 starts at lvlX0 + 2 *
                // 90 = lvlX0 + 180.
                for (int l = 1; l <= 4; l++)
                {
                    Rect lr = new Rect(lvlX0 + (l - 1) * (lvlW + 12f), lvlY, lvlW, lvlH);
                    bool on = _grantLevel == l;
                    // `on` is computed before the click is handled, so a newly picked level gets
                    // its highlight and border on the next repaint.
                    if (GUI.Button(lr, "L" + l, on ? _lvlOn : _lvlOff)) _grantLevel = l;
                    if (on) DrawBorder(lr, 2f, _goldSoft);
                }

                // Width is 30% of the bar, clamped to 300–460 (320/2 + 140 = 300); a 1200 px bar
                // gives 360.
                float grantW = Mathf.Clamp(bar.width * 0.30f, 320f / 2 + 140f, 460f);
                float grantH = 60f;
                // Right-aligned with an 18 px margin and centred vertically in the bar.
                Rect grantR = new Rect(bar.xMax - grantW - 18f, bar.y + (bar.height - grantH) / 2f, grantW, grantH);
                DrawBorder(new Rect(grantR.x - 2, grantR.y - 2, grantR.width + 4, grantR.height + 4), 2f, _goldSoft);
                if (GUI.Button(grantR, "Daj runę  ·  L" + _grantLevel, _btnGrant))
                    TryGrantRune(card, _grantLevel);
            }
            else
            {
                // Loading first ensures GetUnlock and Active below reflect saved state rather than
                // defaults.
                MagiaBookState.EnsureLoaded();
                int unlock = MagiaBookState.GetUnlock(card.StatsId);
                // A rune counts as active only when it is the selected one and is unlocked to at
                // least level 1.
                bool active = MagiaBookState.Active == card.StatsId && unlock >= 1;
                bool hasBook = MagiaBookAccess.HasBookInInventory(Player.m_localPlayer);
                bool testMode = MagiaBookItem.IsTestMode;

                float statusX = bar.x + 18f;
                float btnY = bar.y + (bar.height - 52f) / 2f;
                string status;
                // Test mode never shows "zablokowana"; outside it, an unlock of 0 or less always
                // does.
                if (testMode)
                    status = active ? $"AKTYWNA  ·  L{unlock}  ·  tryb testowy" : $"odblok. L{unlock}  ·  lewy Alt + kółko = aktywuj";
                else if (unlock <= 0)
                    status = "zablokowana";
                else
                    status = active ? $"AKTYWNA  ·  L{unlock}  ·  lewy Alt + kółko = zmień" : $"odblok. L{unlock}  ·  lewy Alt + kółko = aktywuj";
                GUI.Label(new Rect(statusX, btnY, bar.width * 0.48f, 52f), status, _barLabel);

                if (!testMode)
                {
                    // From here a locked rune can only go to level 1; any unlocked rune gets 5,
                    // which is past the top level 4, so the button reads "Odblokowana" and is
                    // disabled.
                    int next = unlock >= 1 ? 5 : 1;
                    // Width is 46% of the bar, clamped to 320–560; a 1000 px bar gives 460.
                    float grantW = Mathf.Clamp(bar.width * 0.46f, 320f, 560f);
                    float grantH = 48f;
                    Rect grantR = new Rect(bar.xMax - grantW - 18f, bar.y + (bar.height - grantH) / 2f, grantW, grantH);
                    string grantLabel;
                    if (!hasBook)
                        grantLabel = "Potrzebujesz Księgi Run";
                    else if (next > 4)
                        grantLabel = "Odblokowana";
                    else
                    {
                        // The recipe string for the target level is parsed into parts, and
                        // FormatReqs renders them against the local player.
                        var parts = MagiaBookCosts.Parse(MagiaBookCosts.RecipeString(card.StatsId, next));
                        string reqs = MagiaBookCosts.FormatReqs(Player.m_localPlayer, parts, 0);
                        grantLabel = $"Odblokuj · {reqs}";
                    }
                    // Disabling greys out and blocks the button when there is no book or nothing
                    // left to unlock. It is re-enabled right after so the reset and circles
                    // buttons drawn later stay live.
                    GUI.enabled = hasBook && next <= 4;
                    DrawBorder(new Rect(grantR.x - 2, grantR.y - 2, grantR.width + 4, grantR.height + 4), 2f, _goldSoft);
                    if (GUI.Button(grantR, grantLabel, _btnGrant))
                        TryUnlockRune(card, next);
                    GUI.enabled = true;
                }
                else
                {
                    string info = MagiaLang.Tr("Tryb testowy: wszystkie runy · bez kosztów");
                    // Width is the measured text plus 8 px, capped at half the bar; when the cap
                    // bites, FitLabel956 shrinks the font instead of clipping.
                    float infoW = Mathf.Min(_barLabel.CalcSize(new GUIContent(info)).x + 8f, bar.width * 0.5f);
                    FitLabel956(new Rect(bar.xMax - infoW - BookTextPad, btnY, infoW, 52f), info, _barLabel);
                }
            }

            // Przyciski całkowicie żywe także dla gracza w trybie testowym.
            if (card.StatsId == MagiaRuneId.Raidho) DrawRaidhoResetButton(bar);
            // Drawn for every rune and in both modes, after the Raidho reset, so both sit above
            // the bar on opposite sides.
            DrawMyCirclesButton(bar);
        }

        // Zakładka „Moje kręgi w tym świecie" — globalna (nie zależy od aktywnej zakładki Księgi),
        // umieszczona nad paskiem akcji po prawej. Otwiera okno MagiaMyCircles.
        void DrawMyCirclesButton(Rect bar)
        {
            string label = MagiaLang.Tr("Moje kręgi w tym świecie");
            float textW = _btnGrant.CalcSize(new GUIContent(label)).x;
            float barMin = 260f;                // szerokość ZALEŻNA od długości tekstu: krótka EN wraca do 260.
            // Width comes from ButtonWidth, fed the measured text width, a preferred 36% of the
            // bar clamped to 260–420, the 260 floor, and a ceiling of half the bar minus
            // PillarRuneGap that never drops below 260.
            float barW = MagiaGrimuarFit956Rules.ButtonWidth(
                textW,
                Mathf.Clamp(bar.width * 0.36f, barMin, 420f),
                barMin,
                Mathf.Max(barMin, bar.width * 0.5f - PillarRuneGap));
            float barH = 44f;
            // The bottom edge sits 10 px above the bar, right-aligned with an 18 px margin; it
            // mirrors the Raidho button placed on the left.
            Rect r = new Rect(bar.xMax - barW - 18f, bar.y - barH - 10f, barW, barH);
            GUI.DrawTexture(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), _panelBg);
            DrawBorder(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), 2f, _goldSoft);
            try   // DYAGNOSTYKA ZASŁONY: czy napis w ogóle mieści się w przycisku, i z czym to porównać
            {
                // Rebuilds the diagnostic string TestFit956 on every draw. Any exception is logged
                // and swallowed so the button below is still drawn.
                var fit = Fit956(r, label, _btnGrant);
                TestFit956 = $"„{label}”: napis {textW:0} px, przycisk {barW:0} px, czcionka "
                    + $"{(fit != null ? fit.fontSize : 0)}/{_btnGrant.fontSize}, ekran {Screen.width}×{Screen.height}, "
                    + $"mieści się {((fit != null ? fit.CalcSize(new GUIContent(label)).x : textW) <= barW + 0.5f ? "tak" : "NIE")}";
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.TestFit956", ex); }
            if (FitButton956(r, label, _btnGrant))
            {
                // A failure to open the circles window is logged, and the GUI keeps drawing.
                try { MagiaMyCircles.Open(); }
                catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawMyCirclesButton#1", ex); }
            }
        }

        /// <summary>Styl, którego napis ZMIEŚCI SIĘ w r (lub niezmieniony, gdy już się mieści). Napis DŁUŻSZY niż
        /// r → ZMNIEJSZONA CZCIONKA z `MagiaGrimuarFit956Rules.FitFont`, liczona z szerokości przycisku.</summary>
        GUIStyle Fit956(Rect r, string text, GUIStyle st)
        {
            // A null style or empty text returns the input unchanged.
            if (st == null || string.IsNullOrEmpty(text)) return st;
            // Available width leaves 6 px of slack beyond the padding; the natural width excludes
            // padding so both sides compare text only.
            float inner = r.width - st.padding.horizontal - 6f;
            float nat = st.CalcSize(new GUIContent(text)).x - st.padding.horizontal;   // szerokość bez zmniejszania
            // A fontSize of 0 means the style's default, which is treated as 14 for the
            // calculation.
            int baseF = st.fontSize > 0 ? st.fontSize : 14;
            int f = MagiaGrimuarFit956Rules.FitFont(nat, inner, baseF);
            // When FitFont keeps the base size, the caller's own style is returned with no copy
            // touched.
            if (f == baseF) return st;                               // mieści się — bez zmiany
            // One cached style serves every call and is overwritten each time, so the returned
            // style is valid only until the next Fit956 call; both wrappers below consume it
            // immediately. After the first copy, only the font and the fields below need
            // refreshing.
            if (_fit956 == null) _fit956 = new GUIStyle(st);
            else _fit956.font = st.font;
            _fit956.normal = st.normal; _fit956.hover = st.hover; _fit956.active = st.active; _fit956.focused = st.focused;
            _fit956.onNormal = st.onNormal; _fit956.onHover = st.onHover; _fit956.alignment = st.alignment;
            _fit956.fontStyle = st.fontStyle; _fit956.padding = st.padding; _fit956.border = st.border;  // bez wordWrap: pojedyncza linia, dopasowana
            _fit956.wordWrap = false;
            // The shrunken size is applied last, over the fields copied from the source style.
            _fit956.fontSize = f;
            return _fit956;
        }

        /// <summary>
        /// Thin wrappers that draw with whatever style Fit956 picks for this rect and text.
        /// </summary>
        bool FitButton956(Rect r, string text, GUIStyle st) => GUI.Button(r, text, Fit956(r, text, st));
        void FitLabel956(Rect r, string text, GUIStyle st) => GUI.Label(r, text, Fit956(r, text, st));

        // Reset Raidho — przycisk (nie toggle): po kliknięciu znikają wszystkie kotwice tego gracza.
        void DrawRaidhoResetButton(Rect bar)
        {
            Player me = Player.m_localPlayer;
            // With no local player, nothing is drawn.
            if (me == null) return;
            long owner = me.GetPlayerID();
            int count = 0;
            // If counting anchors throws, the error is logged and the button is skipped for this
            // frame.
            try { count = RuneOfRaidho.RaidhoAnchor.CountMine(owner); }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.L1354", ex); return; }

            // Left-side twin of the circles button: 36% of the bar clamped to 260–420, the same
            // height and the same 10 px gap above the bar.
            float barW = Mathf.Clamp(bar.width * 0.36f, 260f, 420f);
            float barH = 44f;
            Rect r = new Rect(bar.x + 18f, bar.y - barH - 10f, barW, barH);
            GUI.DrawTexture(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), _panelBg);
            DrawBorder(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), 2f, _goldSoft);
            // Three label forms: no anchors, exactly one, or the count in parentheses.
            string label = count <= 0
                ? "Reset — brak kotwic"
                : count == 1 ? "Reset — wyczyść 1 kotwicę" : $"Reset — wyczyść wszystkie ({count})";
            // Disabled when the count is zero; GUI.enabled is restored after the click handling so
            // later controls are unaffected.
            GUI.enabled = count > 0;
            if (FitButton956(r, MagiaLang.Tr(label), _btnGrant))
            {
                int removed = 0;
                // If the dispel throws, `removed` stays 0 and the player sees the "no anchors"
                // message.
                try { removed = RuneOfRaidho.RaidhoAnchor.DispelAllMine(owner); }
                catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawRaidhoResetButton#1", ex); }
                me.Message(MessageHud.MessageType.TopLeft,
                    removed <= 0 ? "Raidho: brak kotwic"
                    : removed == 1 ? "Raidho Reset — zdjęto 1 kotwicę"
                    : $"Raidho Reset — zdjęto {removed} kotwice",
                    0, null, false);
            }
            GUI.enabled = true;
        }

        // Zakładki szczegółów — szeroki tag.
        void DrawTabs(Rect bar, ref int tab)
        {
            const float gap = 8f;
            // Tabs share the bar equally after the gaps; with four names and an 800 px bar, each
            // tab is (800 − 24) / 4 = 194 px.
            float tw = (bar.width - gap * (TabNames.Length - 1)) / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++)
            {
                Rect tr = new Rect(bar.x + i * (tw + gap), bar.y, tw, bar.height);
                bool on = tab == i;
                if (GUI.Button(tr, MagiaLang.Tr(TabNames[i]), on ? _lvlOn : _lvlOff))
                {
                    // `tab` is the caller's variable via ref. Switching tabs resets the scroll,
                    // and index 3, the stats tab, drops the stats cache so fresh numbers are
                    // built.
                    tab = i;
                    _detailScroll = Vector2.zero;
                    if (i == 3) MagiaRuneStats.InvalidateCache();
                }
                if (on) DrawBorder(tr, 2f, _goldSoft);
            }
        }

        /// <summary>
        /// `y` is the running offset inside the scroll content. Every section added or respaced
        /// here must be mirrored in MeasureDetailTab, or the scroll height will clip or pad.
        /// </summary>
        void DrawDetailTabContent(RuneCard card, string eitr, float tw, int tab)
        {
            float lineH = _detailHead.lineHeight + 10f;
            float y = 0f;
            if (tab == 0)
            {
                GUI.Label(new Rect(0, y, tw, lineH), "Znaczenie", _detailHead); y += lineH;
                // Lore falls back to the one-liner. This first section is followed by a fixed 22
                // px gap; the later ones use BookTextPad.
                y += DrawWrapped(0, y, tw, card.LoreNordic ?? card.OneLiner, _detailBody) + 22f;
                GUI.Label(new Rect(0, y, tw, lineH), "Jak działa", _detailHead); y += lineH;
                y += DrawWrapped(0, y, tw, card.HowItWorks, _detailBody) + BookTextPad;
                GUI.Label(new Rect(0, y, tw, lineH), "Sterowanie / E", _detailHead); y += lineH;
                y += DrawWrapped(0, y, tw,
                    string.IsNullOrEmpty(card.ControlsE)
                        ? "Brak specjalnego E poza doładowaniem glifu (jeśli runa ma glif)."
                        : card.ControlsE, _detailBody) + BookTextPad;
                GUI.Label(new Rect(0, y, tw, lineH), "Gdzie działa", _detailHead); y += lineH;
                y += DrawWrapped(0, y, tw, WhereText(card.StatsId), _detailBody) + BookTextPad;
                GUI.Label(new Rect(0, y, tw, lineH), "Bindruny", _detailHead); y += lineH;
                y += DrawWrapped(0, y, tw, BindrunesText(card.StatsId), _detailBody) + BookTextPad;
                if (!string.IsNullOrEmpty(card.Troubleshoot))
                {
                    GUI.Label(new Rect(0, y, tw, lineH), "Gdy nie działa", _detailHead); y += lineH;
                    y += DrawWrapped(0, y, tw, card.Troubleshoot, _detailBody) + BookTextPad;
                }
                GUI.Label(new Rect(0, y, tw, lineH), "Więzi (skrót)", _detailHead); y += lineH;
                // Bond shorts become bullet lines, and a null short becomes an empty bullet.
                string bondLine = card.Bonds == null || card.Bonds.Length == 0
                    ? "Brak więzi w tej wersji."
                    : string.Join("\n", Array.ConvertAll(card.Bonds, b => "• " + (b.Short ?? "")));
                y += DrawWrapped(0, y, tw, bondLine, _detailBody) + BookTextPad;
                // This is the last section, so `y` is not advanced after the eitr text.
                GUI.Label(new Rect(0, y, tw, lineH), MagiaYLabelRules.BookCostHead(BookCostInY), _detailHead); y += lineH;
                DrawWrapped(0, y, tw, eitr, _eitrStyle);
            }
            else if (tab == 1)
            {
                // SatSteps chooses between the level table, drawn with the real unlock level, and
                // the saturation-step lines below.
                if (!SatSteps(card.StatsId))
                    y += LevelTable(y, tw, card.StatsId, MagiaBookState.GetUnlock(card.StatsId), true);
                if (SatSteps(card.StatsId) && card.LevelLines != null && card.LevelLines.Length > 0)
                {
                    GUI.Label(new Rect(0, y, tw, lineH), "Stopnie nasycenia", _detailHead); y += lineH;
                    // Tryb Księgi: nieznane wartości w liniach są ukryte; poza nim pełna lista.
                    var me = Player.m_localPlayer;
                    for (int i = 0; i < card.LevelLines.Length; i++)
                    {
                        // In book mode, unknown values in each line are redacted for the local
                        // player; otherwise the line is shown as written.
                        string line = MagiaBookItem.IsEnabled
                            ? MagiaBookCosts.RedactUnknownInText(me, card.LevelLines[i])
                            : card.LevelLines[i];
                        y += DrawWrapped(0, y, tw, line, _detailBody) + 8f;
                    }
                }
            }
            else if (tab == 2)
            {
                GUI.Label(new Rect(0, y, tw, lineH), "Więzi", _detailHead); y += lineH;
                if (card.Bonds == null || card.Bonds.Length == 0)
                {
                    DrawWrapped(0, y, tw, "Brak więzi w tej wersji.", _detailMuted);
                }
                else
                {
                    for (int b = 0; b < card.Bonds.Length; b++)
                    {
                        var bond = card.Bonds[b];
                        // Each bond row is 56 px plus a 10 px gap, which is the 66 px per bond
                        // that MeasureDetailTab reserves.
                        float cellH = 56f;
                        GUI.DrawTexture(new Rect(0, y, tw, cellH), _slotBg);
                        Rect pr = new Rect(8f, y + 8f, 40f, 40f);
                        // The partner is found by icon index; when no card matches, an empty slot
                        // square is drawn instead of an icon.
                        int pi = FindCardIndexByIcon(bond.PartnerIcon);
                        if (pi >= 0) DrawIcon(pr, pi, Cards[pi]);
                        else GUI.DrawTexture(pr, _slotBg);
                        DrawWrapped(56f, y + 12f, tw - 64f, bond.Short ?? "", _detailBody);
                        y += cellH + 10f;
                    }
                }
            }
            else
            {
                GUI.Label(new Rect(0, y, tw, lineH), "Twoje statystyki", _detailHead); y += lineH;
                string st = StatsBlock(card.StatsId);
                DrawWrapped(0, y, tw, st, _detailBody);
            }
        }

        static string StatsBlock(MagiaRuneId id)
        {
            // Builds a header of the eitr summary and the charges line, then a blank separator
            // only if the header is non-empty, then the cached per-rune block.
            var sb = new StringBuilder();
            {
                string eitrLine = "";
                // A failing summary is logged and simply omitted from the header.
                try { eitrLine = MagiaEitrProgress.Summary(); }
                catch (Exception ex) { MagiaLog.Site("GrimuarUI.StatsBlock#1", ex); }
                if (!string.IsNullOrEmpty(eitrLine))
                    sb.Append(eitrLine).Append('\n');
                string charges = ChargesText(id);
                if (charges != null) sb.Append("Ładunki: ").Append(charges).Append('\n');
                if (sb.Length > 0) sb.Append('\n');
            }
            sb.Append(MagiaRuneStats.GetCachedBlock(id));
            return sb.ToString();
        }

        /// <summary>
        /// Linear scan returning the first card with a matching IconIndex, or -1 when there is
        /// none.
        /// </summary>
        static int FindCardIndexByIcon(int iconIndex)
        {
            for (int i = 0; i < Cards.Length; i++)
                if (Cards[i].IconIndex == iconIndex) return i;
            return -1;
        }

        float MeasureDetailTab(RuneCard card, string eitr, float w, int tab)
        {
            float lineH = _detailHead.lineHeight + 10f;
            // Starts with 8 px of top padding and adds 16 px at the end. Each tab branch sums the
            // same sections as DrawDetailTabContent.
            float h = 8f;
            if (tab == 0)
            {
                h += lineH + CalcH(card.LoreNordic ?? card.OneLiner, _detailBody, w) + 22f;
                h += lineH + CalcH(card.HowItWorks, _detailBody, w) + BookTextPad;
                string ctrl = string.IsNullOrEmpty(card.ControlsE)
                    ? "Brak specjalnego E poza doładowaniem glifu (jeśli runa ma glif)."
                    : card.ControlsE;
                h += lineH + CalcH(ctrl, _detailBody, w) + BookTextPad;
                h += lineH + CalcH(WhereText(card.StatsId), _detailBody, w) + BookTextPad;
                h += lineH + CalcH(BindrunesText(card.StatsId), _detailBody, w) + BookTextPad;
                if (!string.IsNullOrEmpty(card.Troubleshoot))
                    h += lineH + CalcH(card.Troubleshoot, _detailBody, w) + BookTextPad;
                // Skrot wiezi zawsze jako osobna sekcja.
                string bonds = card.Bonds == null || card.Bonds.Length == 0
                    ? "Brak więzi w tej wersji."
                    : string.Join("\n", Array.ConvertAll(card.Bonds, b => "• " + b.Short));
                h += lineH + CalcH(bonds, _detailBody, w) + BookTextPad;
                h += lineH + CalcH(eitr, _eitrStyle, w) + 8f;
            }
            else if (tab == 1)
            {
                // The table is measured at unlock level 0, with the draw flag false, so nothing is
                // drawn.
                if (!SatSteps(card.StatsId)) h += LevelTable(0f, w, card.StatsId, 0, false);
                if (SatSteps(card.StatsId) && card.LevelLines != null && card.LevelLines.Length > 0)
                {
                    h += lineH;
                    foreach (var ll in card.LevelLines) h += CalcH(ll, _detailBody, w) + 8f;
                }
            }
            else if (tab == 2)
            {
                h += lineH;
                int nb = card.Bonds != null ? card.Bonds.Length : 0;
                // An empty bond list reserves 40 px; otherwise 66 px per bond, matching the 56 +
                // 10 row spacing.
                h += nb == 0 ? 40f : nb * 66f;
            }
            else
            {
                h += lineH + CalcH(StatsBlock(card.StatsId), _detailBody, w) + 8f;
            }
            return h + 16f;
        }

        static float CalcH(string text, GUIStyle style, float w)
        {
            // At least one line high, and null is measured as an empty string.
            return Mathf.Max(style.lineHeight, style.CalcHeight(new GUIContent(text ?? ""), w));
        }

        // Tekst blokowy przez Label + CalcHeight.
        static float DrawWrapped(float x, float y, float w, string text, GUIStyle style)
        {
            // Returns the height used so callers can advance their running `y`; this is the same
            // formula as CalcH.
            float h = style.CalcHeight(new GUIContent(text ?? ""), w);
            h = Mathf.Max(h, style.lineHeight);
            GUI.Label(new Rect(x, y, w, h), text ?? "", style);
            return h;
        }

        void DrawMinionPanel(Rect r)
        {
            GUI.DrawTexture(r, _panelBg);
            DrawBorder(r, 1f, _silverDim);
            var me = Player.m_localPlayer;
            if (me == null) return;
            long uid = me.GetPlayerID();
            // The two summon systems are queried in separate try blocks, so a failure in one is
            // logged and leaves its values at zero/null while the other still shows.
            float danceRes = 0f, algRes = 0f;
            int danceN = 0, algN = 0;
            Dictionary<RuneOfDanceMacabre.SummonKind, int> danceByKind = null;
            Dictionary<RuneOfAlgiz.SummonKind, int> algByKind = null;
            try
            {
                danceRes = RuneOfDanceMacabre.DanceMinion.ReservedFor(uid);
                danceN = RuneOfDanceMacabre.DanceMinion.CountFor(uid);
                danceByKind = RuneOfDanceMacabre.DanceMinion.CountByKind(uid);
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawMinionPanel#1", ex); }
            try
            {
                algRes = RuneOfAlgiz.AlgizFamiliar.ReservedFor(uid);
                algN = RuneOfAlgiz.AlgizFamiliar.CountFor(uid);
                algByKind = RuneOfAlgiz.AlgizFamiliar.CountByKind(uid);
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawMinionPanel#2", ex); }

            float reserved = danceRes + algRes;
            int total = danceN + algN;
            // The displayed maximum adds the reserved amount back onto MagiaEnergy.Cap; for
            // example, a cap of 80 with 20 reserved shows Max: 100.
            float cap = MagiaEnergy.Cap(me) + reserved;
            // The title shows either the Yps load label or the reserve/max pair, both followed by
            // the total summon count.
            GUI.Label(new Rect(r.x + 18f, r.y + 10f, r.width - 36f, 36f),
                MagiaEnergyLabels.SummonsY
                    ? "Przywołania  ·  Obciążenie " + MagiaYLabelRules.Yps(MagiaEnergyLabels.SummonsYps) + "  (" + total + ")"
                    : "Przywołania  ·  Rezerwa: " + reserved.ToString("0")
                        + " / Max: " + cap.ToString("0") + "  (" + total + ")",
                _panelTitle);

            var sb = new StringBuilder();
            // `any` stays true until the first entry is appended; it only gates the separator so
            // none precedes the first entry.
            bool any = true;
            if (danceByKind != null)
                foreach (RuneOfDanceMacabre.SummonKind k in System.Enum.GetValues(typeof(RuneOfDanceMacabre.SummonKind)))
                {
                    int c = danceByKind.TryGetValue(k, out int cv) ? cv : 0;
                    if (c <= 0) continue;
                    if (!any) sb.Append("   ·   ");
                    any = false;
                    // Each entry reads as the name, ×count, and the per-kind reserve in
                    // parentheses; kinds with a zero count are skipped.
                    sb.Append(RuneOfDanceMacabre.SummonTypes.DisplayName(k)).Append(" ×").Append(c)
                      .Append(" (−").Append(RuneOfDanceMacabre.SummonTypes.Reserve(k).ToString("0")).Append(")");
                }
            if (algByKind != null)
                foreach (RuneOfAlgiz.SummonKind k in System.Enum.GetValues(typeof(RuneOfAlgiz.SummonKind)))
                {
                    int c = algByKind.TryGetValue(k, out int cv) ? cv : 0;
                    if (c <= 0) continue;
                    if (!any) sb.Append("   ·   ");
                    any = false;
                    sb.Append(RuneOfAlgiz.SummonTypes.DisplayName(k)).Append(" ×").Append(c)
                      .Append(" (−").Append(RuneOfAlgiz.SummonTypes.Reserve(k).ToString("0")).Append(")");
                }
            // When neither system has an active summon, the text is "Brak aktywnych."
            if (sb.Length == 0) sb.Append("Brak aktywnych.");
            GUI.Label(new Rect(r.x + 18f, r.y + 50f, r.width - 36f, r.height - 56f), sb.ToString(), _panelBody);
        }

        static void DrawBorder(Rect r, float t, Texture2D tex)
        {
            // A null texture draws nothing. The four strips of thickness t lie inside r, so the
            // border does not grow the rect.
            if (tex == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        static Texture2D Solid(Color c)
        {
            // Channels are rounded and clamped to 0–255, and alpha is always forced to 255.
            Color32 p = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255), 255);
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, p);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            // No mipmaps, and the pixel copy is made non-readable after upload.
            t.Apply(false, true);
            return t;
        }

        static Texture2D SolidSquare(int size, Color fill, Color border)
        {
            // RGBA32 = jawna 32-bitowa tekstura.
            Color32 c0 = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(fill.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(fill.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(fill.b * 255f), 0, 255), 255);
            Color32 b0 = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt(border.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(border.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(border.b * 255f), 0, 255), 255);
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The outer 2-pixel ring is the border; at size 64, columns and rows 0, 1, 62
                    // and 63 get the border color.
                    bool borderPx = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                    t.SetPixel(x, y, borderPx ? b0 : c0);
                }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            // One upload after all SetPixel calls; the texture is then non-readable.
            t.Apply(false, true);
            return t;
        }

        void EnsureIcons()
        {
            // Built once; the flag is set only after every card's icons are made.
            if (_iconsReady) return;
            try
            {
                _runeIcons = new Texture2D[Cards.Length];
                _glyphFallback = new Texture2D[Cards.Length];
                for (int i = 0; i < Cards.Length; i++)
                {
                    _runeIcons[i] = MagiaRuneDisplay.Icon(Cards[i].StatsId);
                    const float glyphA = 0.22f;
                    // The color index is clamped, so cards beyond the palette reuse its last
                    // color. Multiplying by 0.22 darkens the color but also scales alpha, hence
                    // the reset to 1.
                    Color glyphC = GlyphColors[Mathf.Clamp(i, 0, GlyphColors.Length - 1)] * glyphA;
                    glyphC.a = 1f;
                    _glyphFallback[i] = SolidSquare(64, glyphC, Silver);
                }
                _iconsReady = true;
            }
            catch (Exception ex)   // raportuj; przy następnym wywołaniu ikony zostaną zbudowane ponownie
            {
                MagiaRunicznaPlugin.Log.LogError("Grimuar EnsureIcons: " + ex);
                // The arrays may be partly filled, but with the flag false the whole build is
                // redone on the next call.
                _iconsReady = false;
            }
        }
    }
}
