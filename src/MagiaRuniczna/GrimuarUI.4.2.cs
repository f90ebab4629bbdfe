/*
 * Draws parts of the Grimuar book window with Unity IMGUI: the four tabs of a selected rune card's
 * detail pane, the summons panel and the eitr settings tab. It also builds the textures and styles
 * those views use. DrawDetailTabContent draws a tab's sections top to bottom, and MeasureDetailTab
 * adds up the same sections' heights without drawing. Both rely on CalcH and DrawWrapped returning
 * the same height for a given text. EnsureStyles and EnsureIcons fill the shared style, texture
 * and icon fields once, guarded by their ready flags. EnsureStyles must run before any drawing
 * method reads those styles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Draws one tab of the card detail view from y = 0 in local coordinates. Tab 0 is the
        /// description, 1 the levels, 2 the bonds, and any other value the player's stats. Each
        /// section is a heading line of height lh followed by wrapped body text. The height
        /// DrawWrapped returns moves yy down, so sections stack without overlapping.
        /// </summary>
        private void DrawDetailTabContent(RuneCard card, string eitr, float tw, int tab)
        {
            // Heading row height is the heading style's line height plus 10 px of spacing. For
            // example, a line height of 29 gives rows 39 px tall.
            float lh = _detailHead.lineHeight + 10f;
            float yy = 0f;

            if (tab == 0)
            {
                GUI.Label(new Rect(0f, yy, tw, lh), "Znaczenie", _detailHead);
                yy += lh;
                // Falls back to OneLiner when LoreNordic is null. The gap after this first section
                // is a fixed 22 px, while later sections use BookTextPad.
                yy += DrawWrapped(0f, yy, tw, card.LoreNordic ?? card.OneLiner, _detailBody) + 22f;
                GUI.Label(new Rect(0f, yy, tw, lh), "Jak działa", _detailHead);
                yy += lh;
                yy += DrawWrapped(0f, yy, tw, card.HowItWorks, _detailBody) + BookTextPad;
                GUI.Label(new Rect(0f, yy, tw, lh), "Sterowanie / E", _detailHead);
                yy += lh;
                // Null or empty ControlsE shows a fixed default text, so this section always
                // appears.
                yy += DrawWrapped(0f, yy, tw, string.IsNullOrEmpty(card.ControlsE)
                    ? "Brak specjalnego E poza doładowaniem glifu (jeśli runa ma glif)."
                    : card.ControlsE, _detailBody) + BookTextPad;
                GUI.Label(new Rect(0f, yy, tw, lh), "Gdzie działa", _detailHead);
                yy += lh;
                yy += DrawWrapped(0f, yy, tw, WhereText(card.StatsId), _detailBody) + BookTextPad;
                GUI.Label(new Rect(0f, yy, tw, lh), "Bindruny", _detailHead);
                yy += lh;
                yy += DrawWrapped(0f, yy, tw, BindrunesText(card.StatsId), _detailBody) + BookTextPad;
                // The troubleshooting section is drawn only when Troubleshoot has text.
                // MeasureDetailTab applies the same condition.
                if (!string.IsNullOrEmpty(card.Troubleshoot))
                {
                    GUI.Label(new Rect(0f, yy, tw, lh), "Gdy nie działa", _detailHead);
                    yy += lh;
                    yy += DrawWrapped(0f, yy, tw, card.Troubleshoot, _detailBody) + BookTextPad;
                }
                GUI.Label(new Rect(0f, yy, tw, lh), "Więzi (skrót)", _detailHead);
                yy += lh;
                // Builds one bullet line per bond, joined by newlines. A bond with a null Short
                // shows as a bare bullet.
                string syn = card.Bonds == null || card.Bonds.Length == 0
                    ? "Brak więzi w tej wersji."
                    : string.Join("\n", Array.ConvertAll(card.Bonds, b => "• " + (b.Short ?? "")));
                yy += DrawWrapped(0f, yy, tw, syn, _detailBody) + BookTextPad;

                // The cost heading text depends on BookCostInY. The eitr block is the last item,
                // so its height is not added to yy.
                GUI.Label(new Rect(0f, yy, tw, lh), MagiaYLabelRules.BookCostHead(BookCostInY), _detailHead);
                yy += lh;
                DrawWrapped(0f, yy, tw, eitr, _eitrStyle);
            }
            else if (tab == 1)
            {
                // Cards without saturation steps get the level table instead, drawn compact and
                // with the card's current unlock state. LevelTable returns the height it used.
                if (!SatSteps(card.StatsId))
                    yy += LevelTable(yy, tw, card.StatsId, MagiaBookState.GetUnlock(card.StatsId), compact: true);

                // Saturation lines are listed only when SatSteps is true and the card has at least
                // one LevelLine.
                if (SatSteps(card.StatsId) && card.LevelLines != null && card.LevelLines.Length > 0)
                {
                    GUI.Label(new Rect(0f, yy, tw, lh), "Stopnie nasycenia", _detailHead);
                    yy += lh;
                    var rp = Player.m_localPlayer;
                    for (int i = 0; i < card.LevelLines.Length; i++)
                    {
                        // When the book item is enabled, each line is passed through
                        // RedactUnknownInText for the local player. Otherwise the raw line is
                        // shown.
                        var line = MagiaBookItem.IsEnabled ? MagiaBookCosts.RedactUnknownInText(rp, card.LevelLines[i]) : card.LevelLines[i];
                        yy += DrawWrapped(0f, yy, tw, line, _detailBody) + 8f;
                    }
                }
            }
            else if (tab == 2)
            {
                GUI.Label(new Rect(0f, yy, tw, lh), "Więzi", _detailHead);
                yy += lh;
                if (card.Bonds == null || card.Bonds.Length == 0)
                {
                    DrawWrapped(0f, yy, tw, "Brak więzi w tej wersji.", _detailMuted);
                }
                else
                {
                    for (int i = 0; i < card.Bonds.Length; i++)
                    {
                        var bnd = card.Bonds[i];
                        // Each bond row is a fixed 56 px tall plus a 10 px gap. The 40 px icon is
                        // inset 8 px. The text starts at x 56 with width tw − 64, which leaves an
                        // 8 px right margin.
                        const float rowH = 56f;
                        GUI.DrawTexture(new Rect(0f, yy, tw, rowH), _slotBg);
                        var icRect = new Rect(8f, yy + 8f, 40f, 40f);
                        // Resolves the partner by matching IconIndex. With no match (-1), a plain
                        // slot texture stands in for the icon.
                        int pIdx = FindCardIndexByIcon(bnd.PartnerIcon);
                        if (pIdx >= 0) DrawIcon(icRect, pIdx, Cards[pIdx]);
                        else GUI.DrawTexture(icRect, _slotBg);
                        DrawWrapped(56f, yy + 12f, tw - 64f, bnd.Short ?? "", _detailBody);
                        yy += rowH + 10f;
                    }
                }
            }
            else
            {
                GUI.Label(new Rect(0f, yy, tw, lh), "Twoje statystyki", _detailHead);
                yy += lh;
                var st = StatsBlock(card.StatsId);
                DrawWrapped(0f, yy, tw, st, _detailBody);
            }
        }

        /// <summary>
        /// Builds the stats text in a fixed order: eitr summary, charges line, blank separator,
        /// cached rune stats. If Summary throws, the error is logged and the summary is treated as
        /// empty, so the rest still renders.
        /// </summary>
        private static string StatsBlock(MagiaRuneId id)
        {
            var sb = new StringBuilder();
            string eitr = "";
            try { eitr = MagiaEitrProgress.Summary(); } catch (Exception ex) { MagiaLog.Site("GrimuarUI.StatsBlock#1", ex); }
            if (!string.IsNullOrEmpty(eitr)) sb.Append(eitr).Append("\n");
            string charges = ChargesText(id);
            // A null result from ChargesText leaves out the charges line entirely.
            if (charges != null) sb.Append("Ładunki: ").Append(charges).Append("\n");
            // The blank separator is added only when something came before it, so the block never
            // starts with an empty line.
            if (sb.Length > 0) sb.Append("\n");
            sb.Append(MagiaRuneStats.GetCachedBlock(id));
            return sb.ToString();
        }

        /// <summary>
        /// Linear scan that returns the first card whose IconIndex matches, or -1 if none does.
        /// </summary>
        private static int FindCardIndexByIcon(int iconIndex)
        {
            for (int i = 0; i < Cards.Length; ++i)
                if (Cards[i].IconIndex == iconIndex) return i;
            return -1;
        }

        /// <summary>
        /// Computes the content height of a tab by walking the same sections as
        /// DrawDetailTabContent, using CalcH instead of drawing. It adds 8 px of top padding and 16
        /// px of bottom padding. For example, tab 2 with 3 bonds and lh 39 gives 8 + 39 + 3 × 66 +
        /// 16 = 261.
        /// </summary>
        private float MeasureDetailTab(RuneCard card, string eitr, float w, int tab)
        {
            float lh = _detailHead.lineHeight + 10f;
            float total = 8f;
            if (tab == 0)
            {
                total += lh + CalcH(card.LoreNordic ?? card.OneLiner, _detailBody, w) + 22f;
                total += lh + CalcH(card.HowItWorks, _detailBody, w) + BookTextPad;
                string ctrl = string.IsNullOrEmpty(card.ControlsE)
                    ? "Brak specjalnego E poza doładowaniem glifu (jeśli runa ma glif)." : card.ControlsE;
                total += lh + CalcH(ctrl, _detailBody, w) + BookTextPad;
                total += lh + CalcH(WhereText(card.StatsId), _detailBody, w) + BookTextPad;
                total += lh + CalcH(BindrunesText(card.StatsId), _detailBody, w) + BookTextPad;
                if (!string.IsNullOrEmpty(card.Troubleshoot))
                    total += lh + CalcH(card.Troubleshoot, _detailBody, w) + BookTextPad;
                string syn = card.Bonds == null || card.Bonds.Length == 0
                    ? "Brak więzi w tej wersji."
                    : string.Join("\n", Array.ConvertAll(card.Bonds, b => "• " + b.Short));
                total += lh + CalcH(syn, _detailBody, w) + BookTextPad;
                // The eitr block gets 8 px of trailing space here, although the draw pass adds
                // nothing after it.
                total += lh + CalcH(eitr, _eitrStyle, w) + 8f;
            }
            else if (tab == 1)
            {
                // Measures the level table with unlock 0 and compact set to false.
                if (!SatSteps(card.StatsId)) total += LevelTable(0, w, card.StatsId, 0, compact: false);
                if (SatSteps(card.StatsId) && card.LevelLines != null && card.LevelLines.Length > 0)
                {
                    total += lh;
                    for (int i = 0; i < card.LevelLines.Length; i++)
                        total += CalcH(card.LevelLines[i], _detailBody, w) + 8f;
                }
            }
            else if (tab == 2)
            {
                total += lh;
                int n = card.Bonds != null ? card.Bonds.Length : 0;
                // With no bonds it reserves 40 px for the single muted line. Otherwise it reserves
                // 66 px per bond, matching the 56 px row plus the 10 px gap.
                total += n == 0 ? 40f : n * (56f + 10f);
            }
            else
            {
                total += lh + CalcH(StatsBlock(card.StatsId), _detailBody, w) + 8f;
            }

            return total + 16f;
        }

        /// <summary>
        /// Returns the wrapped height of text at width w, never less than one line height. Null is
        /// treated as empty text.
        /// </summary>
        private static float CalcH(string text, GUIStyle style, float w)
            => Mathf.Max(style.lineHeight, style.CalcHeight(new GUIContent(text ?? ""), w));

        /// <summary>
        /// Draws text and returns the height it occupies, computed the same way as CalcH. This is
        /// what lets the measuring pass predict the drawing pass.
        /// </summary>
        private static float DrawWrapped(float x, float y, float w, string text, GUIStyle style)
        {
            float h = style.CalcHeight(new GUIContent(text ?? ""), w);
            h = Mathf.Max(h, style.lineHeight);
            GUI.Label(new Rect(x, y, w, h), text ?? "", style);
            return h;
        }

        /// <summary>
        /// Draws the background and border first. If there is no local player it stops there,
        /// leaving an empty frame.
        /// </summary>
        private void DrawMinionPanel(Rect r)
        {
            GUI.DrawTexture(r, _panelBg);
            DrawBorder(r, 1f, _silverDim);
            var lp = Player.m_localPlayer;
            if (lp == null) return;
            long pid = lp.GetPlayerID();

            float gRes = 0f, aRes = 0f;
            int gCount = 0, aCount = 0;
            Dictionary<RuneOfDanceMacabre.SummonKind, int> gByKind = null;
            Dictionary<RuneOfAlgiz.SummonKind, int>         aByKind = null;
            // Queries each summon system in its own try block. A failure in one is logged and
            // leaves that side at zero or null, so the other side still shows.
            try
            {
                gRes = RuneOfDanceMacabre.DanceMinion.ReservedFor(pid);
                gCount = RuneOfDanceMacabre.DanceMinion.CountFor(pid);
                gByKind = RuneOfDanceMacabre.DanceMinion.CountByKind(pid);
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawMinionPanel#1", ex); }
            try
            {
                aRes = RuneOfAlgiz.AlgizFamiliar.ReservedFor(pid);
                aCount = RuneOfAlgiz.AlgizFamiliar.CountFor(pid);
                aByKind = RuneOfAlgiz.AlgizFamiliar.CountByKind(pid);
            }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.DrawMinionPanel#2", ex); }

            float totalRes = gRes + aRes;
            int totalCount = gCount + aCount;
            // The displayed maximum adds reserved energy back onto the current cap. For example, a
            // cap of 80 with 40 reserved shows Max 120.
            float maxNow = MagiaEnergy.Cap(lp) + totalRes;

            // The title shows either the Y load text or the reserve and max numbers, depending on
            // SummonsY. Both forms end with the total summon count.
            GUI.Label(new Rect(r.x + 18f, r.y + 10f, r.width - 36f, 36f),
                MagiaEnergyLabels.SummonsY
                    ? $"Przywołania  ·  Obciążenie {MagiaYLabelRules.Yps(MagiaEnergyLabels.SummonsYps)}  ({totalCount})"
                    : $"Przywołania  ·  Rezerwa: {totalRes:0} / Max: {maxNow:0}  ({totalCount})",
                _panelTitle);

            var sb = new StringBuilder();
            // The first flag places the separator only between entries, across both summon
            // families.
            bool first = true;
            if (gByKind != null)
            {
                // Walking the enum values gives a fixed display order. Kinds that are absent from
                // the dictionary or have a count of zero are skipped. Each entry reads name ×count
                // (−reserve per kind).
                foreach (RuneOfDanceMacabre.SummonKind k in Enum.GetValues(typeof(RuneOfDanceMacabre.SummonKind)))
                {
                    int cnt = gByKind.TryGetValue(k, out var v) ? v : 0;
                    if (cnt <= 0) continue;
                    if (!first) sb.Append("   ·   ");
                    first = false;
                    sb.Append(RuneOfDanceMacabre.SummonTypes.DisplayName(k))
                      .Append(" ×").Append(cnt)
                      .Append(" (−").Append(RuneOfDanceMacabre.SummonTypes.Reserve(k).ToString("0")).Append(")");
                }
            }
            if (aByKind != null)
            {
                foreach (RuneOfAlgiz.SummonKind k in Enum.GetValues(typeof(RuneOfAlgiz.SummonKind)))
                {
                    int cnt = aByKind.TryGetValue(k, out var v) ? v : 0;
                    if (cnt <= 0) continue;
                    if (!first) sb.Append("   ·   ");
                    first = false;
                    sb.Append(RuneOfAlgiz.SummonTypes.DisplayName(k))
                      .Append(" ×").Append(cnt)
                      .Append(" (−").Append(RuneOfAlgiz.SummonTypes.Reserve(k).ToString("0")).Append(")");
                }
            }
            // Shows a placeholder when neither family has any active summons.
            if (sb.Length == 0) sb.Append("Brak aktywnych.");
            GUI.Label(new Rect(r.x + 18f, r.y + 50f, r.width - 36f, r.height - 56f), sb.ToString(), _panelBody);
        }

        /// <summary>
        /// Paints four strips of thickness t along the inside edges of r: top, bottom, left and
        /// right. A null texture draws nothing.
        /// </summary>
        private static void DrawBorder(Rect r, float t, Texture2D tex)
        {
            if (tex == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        /// <summary>
        /// Makes a 1×1 opaque texture of colour c. The input alpha is ignored and alpha is forced
        /// to 255. Each channel is scaled to 0–255, rounded and clamped; for example, 0.2 becomes
        /// 51.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var p = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255),
                255);
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, p);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            // Uploads without mipmaps and marks the texture no longer readable. The CPU copy is
            // freed, so SetPixel on it afterwards is not possible.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Makes a size×size opaque texture with a 2-pixel border in border and the inside in fill.
        /// For size 64, rows and columns 0–1 and 62–63 are border, leaving a 60×60 fill. A size
        /// below 5 leaves no fill pixels.
        /// </summary>
        private static Texture2D SolidSquare(int size, Color fill, Color border)
        {
            var pf = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(fill.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(fill.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(fill.b * 255f), 0, 255), 255);
            var pb = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(border.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(border.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(border.b * 255f), 0, 255), 255);
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool edge = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                    t.SetPixel(x, y, edge ? pb : pf);
                }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Point;
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Builds the rune icons and coloured fallback squares once. If anything throws, the error
        /// is logged and _iconsReady stays false, so the next call tries again from scratch.
        /// </summary>
        private void EnsureIcons()
        {
            if (_iconsReady) return;
            try
            {
                _runeIcons = new Texture2D[Cards.Length];
                _glyphFallback = new Texture2D[Cards.Length];
                for (int i = 0; i < Cards.Length; i++)
                {
                    _runeIcons[i] = MagiaRuneDisplay.Icon(Cards[i].StatsId);
                    // The fallback colour is the card's glyph colour scaled to 22%. Multiplying a
                    // Color also scales alpha, so alpha is reset to 1. The index is clamped, so
                    // cards past the end of GlyphColors reuse its last colour.
                    var ft = GlyphColors[Mathf.Clamp(i, 0, GlyphColors.Length - 1)] * 0.22f;
                    ft.a = 1f;
                    _glyphFallback[i] = SolidSquare(64, ft, Silver);
                }
                _iconsReady = true;
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log.LogError($"Grimuar EnsureIcons: {ex}"); _iconsReady = false; }
        }

        /// <summary>
        /// Creates textures and styles only on the first call. Font sizes are reapplied on every
        /// call so they follow the current screen height.
        /// </summary>
        private void EnsureStyles()
        {
            // Scale is screen height over 1080, clamped to 1–1.55. At 720p fonts stay at base
            // size, at 1440p the scale is 1.333 (so Sz(24) gives 32), and at 2160p it caps at
            // 1.55.
            float scale = Mathf.Clamp(Screen.height / 1080f, 1f, 1.55f);
            int Sz(float u) => Mathf.RoundToInt(u * scale);

            if (!_stylesReady)
            {
                _veil = Solid(Veil);
                _panelBg = Solid(Panel);
                _cardBg = Solid(Graphite);
                _cardSel = Solid(GraphiteSel);
                _cardLocked = Solid(GraphiteDeep);
                _slotBg = Solid(GraphiteDeep);
                _silver = Solid(Silver);
                _silverDim = Solid(SilverDim);
                _goldSoft = Solid(GoldSoft);
                _btnBg = Solid(BtnFill);
                _btnBgHover = Solid(BtnHover);
                _btnAccent = Solid(AccentFill);
                _btnAccentHover = Solid(AccentHover);
                _lvlBg = Solid(GraphiteDeep);
                _lvlBgOn = Solid(AccentFill);

                // Every style is built from GUI.skin, which is only available inside OnGUI, so
                // this must be called from the GUI pass.
                _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold,
                    normal = { textColor = Cream }
                };
                _subStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal,
                    normal = { textColor = SilverDim }
                };
                _hintStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Normal,
                    normal = { textColor = SilverDim }
                };
                _stripName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true,
                    normal = { textColor = Cream }
                };
                _stripMeta = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                _detailName = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true,
                    normal = { textColor = Cream }
                };
                _detailHead = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold,
                    normal = { textColor = GoldSoft }
                };
                _detailBody = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Normal, wordWrap = true,
                    richText = false, normal = { textColor = Cream }
                };
                _detailMuted = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Normal, wordWrap = true,
                    normal = { textColor = Silver }
                };
                _detailMutedLeft = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, wordWrap = true,
                    normal = { textColor = Silver }
                };
                _panelTitle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                _panelBody = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, wordWrap = true,
                    normal = { textColor = Cream }
                };
                // Level button style for the off state. Hover and active both switch to the hover
                // button texture.
                _lvlOff = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver, background = _lvlBg },
                    hover = { textColor = Cream, background = _btnBgHover },
                    active = { textColor = Cream, background = _btnBgHover },
                    focused = { textColor = Silver, background = _lvlBg },
                    onNormal = { textColor = Silver, background = _lvlBg },
                    border = new RectOffset(4, 4, 4, 4),
                    padding = new RectOffset(6, 6, 6, 6)
                };
                // Copies _lvlOff, so border, padding and alignment are inherited. Only the state
                // colours and backgrounds are overridden to the accent look.
                _lvlOn = new GUIStyle(_lvlOff)
                {
                    normal = { textColor = Cream, background = _lvlBgOn },
                    hover = { textColor = Color.white, background = _btnAccentHover },
                    active = { textColor = Color.white, background = _btnAccentHover },
                    focused = { textColor = Cream, background = _lvlBgOn },
                    onNormal = { textColor = Cream, background = _lvlBgOn }
                };
                _btnGrant = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    normal = { textColor = Cream, background = _btnAccent },
                    hover = { textColor = Color.white, background = _btnAccentHover },
                    active = { textColor = Color.white, background = _btnAccentHover },
                    focused = { textColor = Cream, background = _btnAccent },
                    onNormal = { textColor = Cream, background = _btnAccent },
                    onHover = { textColor = Color.white, background = _btnAccentHover },
                    border = new RectOffset(4, 4, 4, 4),
                    padding = new RectOffset(10, 10, 8, 8)
                };
                // Copies _detailBody, including word wrap, and changes only the text colour to
                // eitr green.
                _eitrStyle = new GUIStyle(_detailBody)
                {
                    normal = { textColor = EitrGreen },
                    richText = false
                };
                _barLabel = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold,
                    normal = { textColor = Silver }
                };
                _stylesReady = true;
            }

            // These sizes overwrite whatever the styles held, so any fontSize set elsewhere is
            // reset on the next call.
            _titleStyle.fontSize = Sz(36f);
            _subStyle.fontSize = Sz(18f);
            _hintStyle.fontSize = Sz(18f);
            _stripName.fontSize = Sz(18f);
            _stripMeta.fontSize = Sz(18f);
            // The strip meta colour and bold weight are reasserted on every call, not only at
            // creation.
            _stripMeta.normal.textColor = Silver;
            _stripMeta.fontStyle = FontStyle.Bold;
            _detailName.fontSize = Sz(32f);
            _detailHead.fontSize = Sz(24f);
            // BookTextPad serves both as section spacing in the detail view and as the base font
            // size here. Changing it alters both.
            _detailBody.fontSize = Sz(BookTextPad);
            _detailMuted.fontSize = Sz(18f);
            _detailMutedLeft.fontSize = Sz(BookTextPad);
            _panelTitle.fontSize = Sz(24f);
            _panelBody.fontSize = Sz(BookTextPad);
            _lvlOff.fontSize = Sz(BookTextPad);
            _lvlOn.fontSize = Sz(BookTextPad);
            _btnGrant.fontSize = Sz(22f);
            _eitrStyle.fontSize = Sz(BookTextPad);
            _barLabel.fontSize = Sz(18f);
        }

        /// <summary>
        /// Below scope 5 it returns the eitr summary. Otherwise it shows flow, load and free in
        /// Y/s, where load is max(0, mine − free); for example, mine 12 and free 5 give a load of
        /// 7.
        /// </summary>
        private static string BookFlowSummary()
        {
            if (MagiaEnergy.Scope < 5) return MagiaEitrProgress.Summary();
            float mine = MagiaEnergy.FlowYMine, free = MagiaEnergy.FlowFree;
            return "Przepływ " + Num(mine) + " Y/s    |    Obciążenie " + Num(Mathf.Max(0f, mine - free)) + " Y/s    |    Wolne " + Num(free) + " Y/s";
        }

        /// <summary>
        /// Lays out a column capped at 640 × UI scale. Each helper takes the current y and returns
        /// the y below what it drew, which keeps the vertical flow in order.
        /// </summary>
        private void DrawEitrTab(Rect a)
        {
            float k = UiScale;
            float lh2 = _detailBody.lineHeight + 6f;
            float y = a.y;
            float w = Mathf.Min(a.width, 640f * k);

            y = DrawMocButton(a.x, y, w, k);

            GUI.Label(new Rect(a.x, y, w, _detailHead.lineHeight + 8f),
                "Twoje ustawienia", _detailHead);
            y += _detailHead.lineHeight + 14f;

            // When BookEitrOff is set, a note explains that in flow mode the book adds no pool or
            // regeneration.
            if (MagiaEnergyLabels.BookEitrOff)
            {
                float nh = CalcH("Eitr gry jak w czystej grze – w trybie przepływu Księga nie dodaje puli ani regeneracji.", _detailMutedLeft, w);
                GUI.Label(new Rect(a.x, y, w, nh),
                    "Eitr gry jak w czystej grze – w trybie przepływu Księga nie dodaje puli ani regeneracji.", _detailMutedLeft);
                y += nh + 10f;
            }

            bool on = MagiaEitrPlayer.Enabled;
            bool above = MagiaEitrPlayer.Above;

            // Pool values are whole numbers, while regeneration uses one decimal and a /s suffix.
            // Both sliders share the same on and above flags from MagiaEitrPlayer.
            y = EitrSlider(a.x, y, w, k, "Pula eitru z Księgi", "MR_EitrPula",
                MagiaEitrProgress.TrophyPool(), MagiaEitrProgress.PoolCapV, on, above, "0", "");
            y = EitrSlider(a.x, y, w, k, "Regeneracja eitru gry", "MR_EitrRegen",
                MagiaEitrProgress.TrophyRegen(), MagiaEitrProgress.RegenCapV, on, above, "0.#", " /s");

            bool wave = MagiaEitrPlayer.Wave;
            // The wave setting is written only when the toggle changes: −1 when switched on, 0
            // when switched off, under the key MR_EitrFala.
            bool waveNow = GUI.Toggle(new Rect(a.x, y, w, lh2 + 4f), wave,
                "  Fala regeneracji – wolno na początku, najszybciej w połowie, wolno na końcu (średnio tyle samo)");
            if (waveNow != wave) MagiaEitrPlayer.Set("MR_EitrFala", waveNow ? -1f : 0f);
            y += lh2 + 12f;

            // The max-eitr breakdown line appears only when Breakdown succeeds.
            if (MagiaEitrCap.Breakdown(Player.m_localPlayer, out float ff, out float pb, out float ob, out float fin))
            {
                string cap = "Twój maks. eitr teraz: " + fin.ToString("0") + " = jedzenie " + ff.ToString("0") +
                             " + Księga " + pb.ToString("0") + " + inne mody " + ob.ToString("0") +
                             " (limit " + MagiaEitrCap.Max.ToString("0") + "). Suwak ustawia tylko część Księgi.";
                float ch = CalcH(cap, _detailMutedLeft, w);
                GUI.Label(new Rect(a.x, y, w, ch), cap, _detailMutedLeft);
                y += ch + 10f;
            }

            // The note is picked by the flags. With sliders disabled, trophy values apply. With
            // above set, the slider can exceed the trophy value up to the server cap. Otherwise
            // the slider can only go down from the trophy value.
            string note = !on ? "Serwer wyłączył suwaki – działają wartości z trofeów."
                : above ? "Suwak sięga limitu serwera – możesz ustawić więcej niż dają trofea. „Auto” = wartość z trofeów."
                : "Suwak tylko w dół od wartości z trofeów (ustawienie serwera).";
            float nh2 = CalcH(note, _detailMutedLeft, w);
            GUI.Label(new Rect(a.x, y, w, nh2), note, _detailMutedLeft);
            y += nh2 + 16f;

            GUI.Label(new Rect(a.x, y, w, _detailHead.lineHeight + 8f),
                MagiaEnergy.Scope >= 5 ? "Przepływ z trofeów (Y/s)" : "Trofea na ofiarnych kamieniach", _detailHead);
            y += _detailHead.lineHeight + 10f;

            // Flow mode (scope 5 or more) lists flow steps starting from the configured base, or 1
            // if that config is missing. The other mode lists eitr steps starting from 0.
            bool flow = MagiaEnergy.Scope >= 5;
            var steps = flow ? MagiaEnergy.FlowSteps() : MagiaEitrProgress.Steps();
            float acc = flow ? MagiaEnergy.FlowBaseCfg?.Value ?? 1f : 0f;
            if (flow)
            {
                GUI.Label(new Rect(a.x, y, w, lh2),
                    "Początek: " + acc.ToString("0.#") + " Y/s · teraz " + MagiaEnergy.FlowYMine.ToString("0.#") + " Y/s · wolne " +
                    MagiaEnergy.FlowFree.ToString("0.#") + " Y/s", _detailBody);
                y += lh2;
            }
            // Loops only as far as both the boss list and the steps array reach. The running total
            // includes every step whether or not that boss is done; for example, base 1 with steps
            // 2 and 3 shows = 3 and then = 6. Columns take 55%, 20% and 25% of the width.
            for (int i = 0; i < MagiaEitrProgress.Bosses.Length && i < steps.Length; i++)
            {
                acc += steps[i];
                bool got = MagiaEitrProgress.Has(i);
                GUI.Label(new Rect(a.x, y, w * 0.55f, lh2),
                    (got ? "● " : "○ ") + MagiaEitrProgress.Bosses[i], got ? _detailBody : _detailMutedLeft);
                GUI.Label(new Rect(a.x + w * 0.55f, y, w * 0.2f, lh2), "+" + steps[i].ToString("0.#") + (flow ? " Y/s" : "/s"),
                    got ? _detailBody : _detailMutedLeft);
                GUI.Label(new Rect(a.x + w * 0.75f, y, w * 0.25f, lh2), "= " + acc.ToString("0.#") + (flow ? " Y/s" : "/s"),
                    got ? _detailBody : _detailMutedLeft);
                y += lh2;
            }
        }

        /// <summary>
        /// Draws one labelled slider row and returns the y below its info line. A negative stored
        /// value means automatic, shown with (auto). The slider shows the effective value, and its
        /// maximum is at least 1 so the range is never empty.
        /// </summary>
        private float EitrSlider(float x, float y, float w, float k, string name, string key, float trophy, float cap, bool on, bool above, string fmt, string unit)
        {
            float v = MagiaEitrPlayer.Get(key);
            float eff = MagiaEitrPlayer.Effective(trophy, v, cap, on, above);
            float max = Mathf.Max(1f, MagiaEitrPlayer.SliderMax(trophy, cap, above));
            float lh2 = _detailBody.lineHeight + 6f;

            GUI.Label(new Rect(x, y, w * 0.6f, lh2), name, _detailBody);
            GUI.Label(new Rect(x + w * 0.45f, y, w * 0.55f, lh2),
                eff.ToString(fmt) + " / " + max.ToString(fmt) + unit + (v < 0f ? "  (auto)" : ""), _detailMutedLeft);
            y += lh2 + 2f;

            float autoW = 90f * k;
            // Turning off GUI.enabled greys out the slider and the Auto button when the server
            // disables sliders.
            GUI.enabled = on;
            float nv = GUI.HorizontalSlider(new Rect(x, y + 4f, w - autoW - 12f, 18f * k), eff, 0f, max);
            // The 0.001 threshold keeps an untouched slider from writing every frame. Writes are
            // rounded to whole numbers for format "0" and to halves otherwise; for example, 2.3
            // becomes 2.5.
            if (on && Mathf.Abs(nv - eff) > 0.001f)
                MagiaEitrPlayer.Set(key, fmt == "0" ? Mathf.Round(nv) : Mathf.Round(nv * 2f) / 2f);
            // Auto stores −1, which puts the setting back to the trophy-derived value.
            if (GUI.Button(new Rect(x + w - autoW, y - 2f, autoW, 28f * k), "Auto", _btnGrant))
                MagiaEitrPlayer.Set(key, -1f);
            // Sets GUI.enabled to true rather than to its previous value, so controls drawn
            // afterwards are always enabled.
            GUI.enabled = true;
            y += 32f * k;

            // The info line shows the trophy value and the server cap in the slider's own format
            // and unit.
            string info = "Z trofeów: " + trophy.ToString(fmt) + unit + ". Limit serwera: " + cap.ToString(fmt) + unit + ".";
            float ih = CalcH(info, _detailMutedLeft, w);
            GUI.Label(new Rect(x, y, w, ih), info, _detailMutedLeft);
            return y + ih + 14f;
        }
    }
}
