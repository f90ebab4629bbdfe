/*
 * Draws the grimoire's classic window layout with Unity's immediate-mode GUI and builds the text
 * summaries of each rune's Eitr cost. DrawGui is the entry point. It closes the window outside a
 * game and hands off to the book layout when that config flag is set. Otherwise it draws the veil
 * and the root panel, then either the runes tab (colour row, icon strip and DrawDetail) or the
 * reference view, then an optional follower panel and the close hint. DrawDetail lays out the
 * selected card, its scrollable detail tabs and DrawRuneActions, which adds the Raidho reset and
 * circles buttons above the actions bar. Instance fields such as _selected, _grantLevel,
 * _detailTab and _detailScroll keep selection and scroll state from one frame to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Switches on card.PrefabName and asks the matching plugin's static helpers for costs,
        /// radii and durations. Most cases call a helper with 0f and 1f to print a low–high range,
        /// and the "0" or "0.#" formats round the numbers for display.
        /// </summary>
        private static string FormatEitrSummaryCore(RuneCard card, int levelHint)
        {
            try
            {
                // A non-positive hint is treated as 1 before clamping. So levelHint 0 becomes 1, 3
                // stays 3, and 9 becomes 4. Every helper below therefore only sees levels 1–4.
                int lv = Mathf.Clamp(levelHint > 0 ? levelHint : 1, 1, 4);
                string runeType = card.PrefabName;
                // A prefab name not listed here leaves the try block without returning and gets
                // the generic text at the end.
                switch (runeType)
                {
                    case "RuneOfLight":
                        // For a level 2 card this prints EitrCostFor(2, 0f) and EitrCostFor(2, 1f)
                        // as whole numbers joined by a dash.
                        return "Koszt rzutu: około " + RuneOfLight.RuneOfLightPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfLight.RuneOfLightPlugin.EitrCostFor(lv, 1f).ToString("0") + " Eitru (im dłużej ładujesz, tym jaśniejsza i droższa kula).";
                    case "RuneOfCalming":
                        return "Koszt rzutu: około " + RuneOfCalming.RuneOfCalmingPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfCalming.RuneOfCalmingPlugin.EitrCostFor(lv, 1f).ToString("0") + " Eitru (większy krąg = drożej).";
                    case "RuneOfDanceMacabre":
                    {
                        // The reserve config entries may be null. When they are, 60 and 100 are
                        // shown instead so the line still renders.
                        float res1 = RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.ReserveSkeleton != null ? RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.ReserveSkeleton.Value : 60f;
                        float res2 = RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.ReserveArcher != null ? RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.ReserveArcher.Value : 100f;
                        return "Rzut: " + RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.EitrCostFor(lv, 1f).ToString("0") + "  ·  rezerwa np. Szkielet " + res1.ToString("0") + " / Łucznik " + res2.ToString("0") + " (zajęta póki żyje).";
                    }
                    case "RuneOfAlgiz":
                    {
                        // Null config entries fall back to 350 and 130. The text lists the wolf
                        // reserve before the golem's, so res2 comes first in the output.
                        float res1 = RuneOfAlgiz.RuneOfAlgizPlugin.ReserveGolem != null ? RuneOfAlgiz.RuneOfAlgizPlugin.ReserveGolem.Value : 350f;
                        float res2 = RuneOfAlgiz.RuneOfAlgizPlugin.ReserveWolf != null ? RuneOfAlgiz.RuneOfAlgizPlugin.ReserveWolf.Value : 130f;
                        return "Rzut: " + RuneOfAlgiz.RuneOfAlgizPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfAlgiz.RuneOfAlgizPlugin.EitrCostFor(lv, 1f).ToString("0") + "  ·  rezerwa np. Wilk " + res2.ToString("0") + " / Golem " + res1.ToString("0") + " (zajęta póki żyje).";
                    }
                    case "RuneOfMannaz":
                        // Only cost and mark duration depend on the level here. The radius range
                        // comes from MinRadiusMeters and RadiusMeters, which take no level.
                        return "Koszt radaru: " + RuneOfMannaz.RuneOfMannazPlugin.EitrCostFor(lv).ToString("0") + " Eitru · promień " + RuneOfMannaz.RuneOfMannazPlugin.MinRadiusMeters().ToString("0") + "–" + RuneOfMannaz.RuneOfMannazPlugin.RadiusMeters().ToString("0") + " m · cele oznaczone przez " + RuneOfMannaz.RuneOfMannazPlugin.DurationFor(lv).ToString("0") + " sekund.";
                    case "RuneOfUruz":
                        // The tail depends on the level. Below 4 it ends with one closing
                        // sentence. At level 4 it instead appends the over-capacity drain rate
                        // from DrainPerExcess and two further perks. The health figures are
                        // divided by 100 before UruzFrenzyRules.Pct formats them.
                        return "Start " + RuneOfUruz.RuneOfUruzPlugin.CastEitrCost().ToString("0") + " Eitru · E: Szał " + RuneOfUruz.RuneOfUruzPlugin.FrenzySeconds().ToString("0") + " s, +" + RuneOfUruz.RuneOfUruzPlugin.FrenzyMinDmg().ToString("0.#") + "–" + RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmg().ToString("0.#") + "% obrażeń bronią, " + UruzFrenzyRules.Pct(RuneOfUruz.RuneOfUruzPlugin.FrenzyMinHp() / 100f) + "–" + UruzFrenzyRules.Pct(RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxHp() / 100f) + "% zdrowia co 2 s (nie poniżej 5), obciążenie 1–2 Y/s, pełne nasycenie +" + RuneOfUruz.RuneOfUruzPlugin.SatCarry().ToString("0") + " udźwigu · LPM: pchnięcie " + RuneOfUruz.RuneOfUruzPlugin.PushRangeMin().ToString("0") + "–" + RuneOfUruz.RuneOfUruzPlugin.PushRangeMax().ToString("0") + " m, " + RuneOfUruz.RuneOfUruzPlugin.PushDmgMin().ToString("0") + "–" + RuneOfUruz.RuneOfUruzPlugin.PushDmgMax().ToString("0") + " obrażeń, " + RuneOfUruz.RuneOfUruzPlugin.PushCostMin().ToString("0") + "–" + RuneOfUruz.RuneOfUruzPlugin.PushCostMax().ToString("0") + " Y, odnowienie " + RuneOfUruz.RuneOfUruzPlugin.PushCooldown().ToString("0") + " s; długie LPM: telekineza 2 Y/s, do 30 s · bez limitu czasu" + (lv < 4 ? ". Bez zużycia eitru poza Szałem." : " · noszenie ponad udźwig: nadwyżka × " + RuneOfUruz.RuneOfUruzPlugin.DrainPerExcess().ToString("0.##") + " eitru na sekundę · Siła Uruz (+5% zadawanych obrażeń, +5% odporności) · Wspólny ciężar (2 osoby / 10 m).");
                    case "RuneOfNaudiz":
                        // The Eitr-per-second range is evaluated at the starting radius and at the
                        // level's maximum radius, so its two ends match the two ends of the sphere
                        // range.
                        return RuneOfNaudiz.RuneOfNaudizPlugin.DrainFor(lv).ToString("0.#") + " zdrowia na sekundę z każdego wroga · sfera " + RuneOfNaudiz.RuneOfNaudizPlugin.StartRadiusValue().ToString("0.#") + "–" + RuneOfNaudiz.RuneOfNaudizPlugin.MaxRadiusFor(lv).ToString("0") + " metrów · " + RuneOfNaudiz.RuneOfNaudizPlugin.EitrPerSecFor(RuneOfNaudiz.RuneOfNaudizPlugin.StartRadiusValue()).ToString("0.#") + "–" + RuneOfNaudiz.RuneOfNaudizPlugin.EitrPerSecFor(RuneOfNaudiz.RuneOfNaudizPlugin.MaxRadiusFor(lv)).ToString("0.#") + " eitru na sekundę · na koniec 15% wyssanego zdrowia wraca do ciebie.";
                    case "RuneOfThurisaz":
                        // WaveCost takes only the charge fraction, not the level. A null StartPool
                        // shows 100. Level 4 and above adds one extra word at the end.
                        return "Salwa: ~" + RuneOfThurisaz.RuneOfThurisazPlugin.WaveCost(0f).ToString("0") + "–" + RuneOfThurisaz.RuneOfThurisazPlugin.WaveCost(1f).ToString("0") + " Eitru · pełna salwa " + RuneOfThurisaz.RuneOfThurisazPlugin.DamageFor(lv).ToString("0.#") + " obrażeń · stop " + RuneOfThurisaz.RuneOfThurisazPlugin.StopSecondsFor(lv).ToString("0.#") + " s · ściana 2–" + RuneOfThurisaz.RuneOfThurisazPlugin.MaxWidthFor(lv).ToString("0") + " m (kółko) · " + RuneOfThurisaz.RuneOfThurisazPlugin.WallDpsFor(lv).ToString("0.#") + " obrażeń co 1 s · pula " + (RuneOfThurisaz.RuneOfThurisazPlugin.StartPool != null ? RuneOfThurisaz.RuneOfThurisazPlugin.StartPool.Value : 100f).ToString("0") + (lv >= 4 ? " · Uwolnienie." : ".");
                    case "RuneOfShelter":
                        return "Koszt bańki: około " + RuneOfShelter.RuneOfShelterPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfShelter.RuneOfShelterPlugin.EitrCostFor(lv, 1f).ToString("0") + " Eitru. E przy glifie odnawia czas.";
                    case "RuneOfHealing":
                    {
                        // Cost ends come from the level at zero and full charge. The minimum
                        // radius takes no level, while the maximum does.
                        float ce0 = RuneOfHealing.RuneOfHealingPlugin.EitrCostFor(lv, 0f);
                        float ce1 = RuneOfHealing.RuneOfHealingPlugin.EitrCostFor(lv, 1f);
                        float rmin = RuneOfHealing.RuneOfHealingPlugin.RadiusMinFor();
                        float rmax = RuneOfHealing.RuneOfHealingPlugin.RadiusMaxFor(lv);
                        return "Koszt postawienia kręgu: około " + ce0.ToString("0") + "–" + ce1.ToString("0") + " Eitru (pula). Promień " + rmin.ToString("0.#") + "–" + rmax.ToString("0.#") + " m. E przy glifie dolewa Eitr — leczenie silniejsze.";
                    }
                    case "RuneOfIsaz":
                        return "Zużycie: około " + RuneOfIsaz.RuneOfIsazPlugin.EitrPerSecFor(lv).ToString("0.#") + " Eitru na sekundę wiązki. Z E — mocniejsza, ale droższa koncentracja.";
                    case "RuneOfJeran":
                        return "Koszt postawienia: około " + RuneOfJeran.RuneOfJeranPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfJeran.RuneOfJeranPlugin.EitrCostFor(lv, 1f).ToString("0") + " Eitru. Potem E dolewa Eitr — im więcej w glifie, tym szybciej rosną rośliny.";
                    case "RuneOfEihwaz":
                        return RuneOfEihwaz.RuneOfEihwazPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfEihwaz.RuneOfEihwazPlugin.EitrCostFor(lv, 1f).ToString("0") + " Eitru  ·  czas " + RuneOfEihwaz.RuneOfEihwazPlugin.DurationFor(lv, 0f).ToString("0") + "–" + RuneOfEihwaz.RuneOfEihwazPlugin.DurationFor(lv, 1f).ToString("0") + " s.";
                    case "RuneOfKenaz":
                        return "Rzut " + RuneOfKenaz.RuneOfKenazPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfKenaz.RuneOfKenazPlugin.EitrCostFor(lv, 1f).ToString("0") + " → pula  ·  najwyżej " + RuneOfKenaz.RuneOfKenazPlugin.RadiusMaxFor(lv).ToString("0") + " m @ " + RuneOfKenaz.RuneOfKenazPlugin.PoolForFullRadius(lv).ToString("0") + " eitr  ·  ogień " + RuneOfKenaz.RuneOfKenazPlugin.FireDamageFor(lv).ToString("0") + "/s.";
                    case "RuneOfRaidho":
                        // The cooldown is divided by 60 to show minutes, so 90 seconds prints as
                        // "1.5". The double-jump cooldown is a fixed 8 seconds.
                        return "Skupienie " + RuneOfRaidho.RuneOfRaidhoPlugin.FocusFor(lv).ToString("0") + " s  ·  Eitr " + RuneOfRaidho.RuneOfRaidhoPlugin.EitrFor(lv).ToString("0") + "  ·  odnowienie " + (RuneOfRaidho.RuneOfRaidhoPlugin.CooldownFor(lv) / 60f).ToString("0.#") + " min  ·  podwójny skok: " + RaidhoWaveRules.CostBoth() + ", odnowienie " + 8f.ToString("0") + " s.";
                    case "RuneOfFehu":
                        return "Zasięg " + RuneOfFehu.RuneOfFehuPlugin.RadiusFor(lv).ToString("0") + " m  ·  eitr/węgiel " + RuneOfFehu.RuneOfFehuPlugin.EitrPerCoalFor(lv).ToString("0.#") + ".";
                    case "RuneOfTiwaz":
                    {
                        float tw_rmin = RuneOfTiwaz.RuneOfTiwazPlugin.RadiusMinFor();
                        float tw_rmax = RuneOfTiwaz.RuneOfTiwazPlugin.RadiusMaxFor(lv);
                        string tw_stun = "";
                        // SlowMaxFor is scaled by 100 for a percentage, so 0.35 prints as "35".
                        return "Krąg " + tw_rmin.ToString("0.#") + "–" + tw_rmax.ToString("0.#") + " m  ·  ciężar −" + (RuneOfTiwaz.RuneOfTiwazPlugin.SlowMaxFor(lv) * 100f).ToString("0") + "%  ·  " + RuneOfTiwaz.RuneOfTiwazPlugin.DurationMaxFor(lv).ToString("0") + " s" + tw_stun + "  ·  Eitr " + RuneOfTiwaz.RuneOfTiwazPlugin.EitrCostFor(lv, 0f).ToString("0") + "–" + RuneOfTiwaz.RuneOfTiwazPlugin.EitrCostFor(lv, 1f).ToString("0") + ".";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while building the text is logged with its message only,
                // and control falls through to the fallback. A throwing helper therefore never
                // escapes into the GUI pass.
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar eitr: " + ex.Message);
            }

            // Reached for unknown prefab names and after any caught exception.
            return "Eitr: (cfg runy)";
        }

        /// <summary>
        /// Runs once per GUI event while the window is open. Later steps depend on the positions
        /// returned by earlier ones, so the drawing order matters.
        /// </summary>
        private void DrawGui()
        {
            if (!_open) return;
            // Leaving the game clears _open, so the window stays closed until it is opened again.
            if (!MagiaHudGate.InGame)
            {
                _open = false;
                return;
            }

            // Styles and icons are prepared before the layout check because both layouts draw with
            // them.
            EnsureStyles();
            EnsureIcons();
            // A null config entry counts as off and falls through to this classic layout.
            if (MagiaRunicznaPlugin.BookDesignV1 != null && MagiaRunicznaPlugin.BookDesignV1.Value)
            {
                DrawBookGui();
                return;
            }

            // The previous tint is saved here and restored at the end, so tints set while drawing
            // don't carry over to other GUI drawing.
            Color prev = GUI.color;
            GUI.color = Color.white;
            float sw = Screen.width, sh = Screen.height;
            if (_veil != null) GUI.DrawTexture(new Rect(0, 0, sw, sh), _veil);

            // Two borders are drawn: a dim 2-pixel outer one and a bright 1-pixel one inset by 4.
            Rect root = RootRect(sw, sh);
            GUI.DrawTexture(root, _panelBg);
            DrawBorder(root, 2, _silverDim);
            DrawBorder(new Rect(root.x + 4, root.y + 4, root.width - 8, root.height - 8), 1, _silver);

            float inner = InnerOf(root);
            // DrawHeader returns the y where the body begins.
            float headerBottom = DrawHeader(root, inner);

            // Whether a follower is alive decides how much room its panel takes,
            // so it is settled before anything else is laid out.
            bool hasFollower = false;
            try
            {
                // These lookups reach into other rune modules. If one throws, hasFollower stays
                // false and no follower panel is reserved or drawn.
                Player lmp = Player.m_localPlayer;
                if (lmp != null)
                    hasFollower = RuneOfDanceMacabre.DanceMinion.CountFor(lmp.GetPlayerID()) > 0
                               || RuneOfAlgiz.AlgizFamiliar.CountFor(lmp.GetPlayerID()) > 0;
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/GrimuarUI.OnGUI#1", e); }

            float minionH = hasFollower ? 104f : 0f;
            float bodyTop = headerBottom;
            // The bottom reserves 34 for the hint row, the follower panel plus a 10 gap when
            // present, and 6 of margin. With root.yMax 1000 this gives 846 with a follower and 960
            // without.
            float bodyBottom = root.yMax - 34f - (hasFollower ? minionH + 10f : 0f) - 6f;

            Rect detail;
            if (_mainTab == MainTab.Runes)
            {
                // The colour row and the icon strip belong to the runes tab only;
                // the detail card sits below them.
                float afterColors = DrawColorRow(new Rect(root.x + inner, bodyTop, root.width - inner * 2, 0));
                float afterIcons = DrawIconStrip(new Rect(root.x + inner, afterColors, root.width - inner * 2, 0));
                // The card height has a lower bound of PillarCx, so it keeps that height even when
                // less room is left above bodyBottom.
                detail = new Rect(root.x + inner, afterIcons, root.width - inner * 2,
                    Mathf.Max(PillarCx, bodyBottom - afterIcons));
                DrawDetail(detail);
            }
            else
            {
                detail = new Rect(root.x + inner, bodyTop, root.width - inner * 2,
                    Mathf.Max(PillarCx, bodyBottom - bodyTop));
                DrawReference(detail);
            }

            // The panel is placed from detail.yMax rather than bodyBottom, so it follows the card
            // even when the card's minimum height applied.
            if (hasFollower)
                DrawMinionPanel(new Rect(root.x + inner, detail.yMax + 10f, root.width - inner * 2, minionH));

            // The hint shows the configured codex key next to Esc and sits in the 34-pixel row
            // reserved at the bottom.
            string key = FormatKeyName(MagiaRunicznaPlugin.CodexKey.Value);
            GUI.Label(new Rect(root.x, root.yMax - 34f - 4f, root.width, 34f),
                "[" + key + "]  /  Esc  —  zamknij", _hintStyle);

            // Mouse and scroll events are marked used after drawing, so later GUI handlers in this
            // frame skip them. This happens wherever the pointer is.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel)
                Event.current.Use();

            GUI.color = prev;
        }

        /// <summary>Draws the rune's icon, or its coloured glyph when no icon is loaded.</summary>

        private void DrawIcon(Rect iconR, int index, RuneCard card)
        {
            // An out-of-range index or a missing icon array leaves img null, and the glyph path is
            // used instead.
            Texture2D img = null;
            if (_runeIcons != null && index >= 0 && index < _runeIcons.Length)
                img = _runeIcons[index];

            // A loaded icon is inset 4 pixels on each side and scaled to fit. The return skips the
            // glyph.
            if (img != null)
            {
                float pad = 4f;
                GUI.DrawTexture(new Rect(iconR.x + pad, iconR.y + pad, iconR.width - pad * 2, iconR.height - pad * 2), img, ScaleMode.ScaleToFit);
                return;
            }

            // The fallback texture, when present, is drawn under the glyph letter.
            Texture2D gfb = _glyphFallback != null && index < _glyphFallback.Length ? _glyphFallback[index] : null;
            if (gfb != null) GUI.DrawTexture(iconR, gfb);

            // Clamping the index means indices past the end of GlyphColors reuse the last colour.
            Color gc = GlyphColors[Mathf.Clamp(index, 0, GlyphColors.Length - 1)];
            GUI.color = gc;
            // A new style is built on every call. The font size is 55% of the slot height, so a
            // 120-pixel slot gets size 66.
            GUIStyle gs = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(iconR.height * 0.55f),
                fontStyle = FontStyle.Bold,
                normal = { textColor = gc }
            };
            GUI.Label(iconR, card.Glyph, gs);
            // Resets the tint to white, not to the caller's previous colour.
            GUI.color = Color.white;
        }

        /// <summary>
        /// The rune card: icon, name, ownership and charges on the left, the detail tabs
        /// on the right, and the actions bar below.
        /// </summary>

        private void DrawDetail(Rect area)
        {
            GUI.DrawTexture(area, _cardBg);
            DrawBorder(area, 1, _silver);
            // An out-of-range selection leaves only the empty card background.
            if (_selected < 0 || _selected >= Cards.Length) return;
            RuneCard card = Resolved(Cards[_selected]);
            int lvl;
            // Ownership and level come from the Resolved card, before Shown replaces it for
            // everything drawn below.
            bool owned = TryFindRune(card, out lvl);
            card = Shown(card);

            const float margin = 24f;
            // The left column takes 30% of the width, clamped between PillarCx and 620. A
            // 1500-pixel area gives 450 if PillarCx is no larger.
            float detailW = Mathf.Clamp(area.width * 0.30f, PillarCx, 620f);
            // The card height leaves room for the 92-pixel actions bar and BookTextPad below the
            // card.
            float cardH = area.height - margin - 92f - BookTextPad;
            Rect detailPane = new Rect(area.x + margin, area.y + margin, detailW - margin, cardH);
            Rect tabPane = new Rect(area.x + detailW + 24f, area.y + margin, area.width - detailW - margin - 24f, cardH);
            GUI.DrawTexture(new Rect(area.x + detailW + 8f, area.y + margin, 1f, cardH), _silverDim);

            // The name gets at least two lines plus 8, so the rows below stay in place for
            // one-line names.
            float nameH = Mathf.Max(_detailName.lineHeight * 2f + 8f, _detailName.CalcHeight(new GUIContent(card.Name), detailPane.width));
            float statsH = 34f;
            // The icon side fits both the pane width less 16 and the height left after the name
            // and stats rows. It is then clamped to 96..PillarCx.
            float slotSide = Mathf.Clamp(Mathf.Min(detailPane.width - 16f, cardH - nameH - statsH - 36f), 96f, PillarCx);
            float descW = slotSide + 16f + nameH + statsH;
            // The block sits 35% of the way into the spare height. With a 600-pixel pane and a
            // 400-pixel block, it starts 70 pixels down.
            float topY = detailPane.y + Mathf.Max(0f, (detailPane.height - descW) * 0.35f);

            Rect icon = new Rect(detailPane.x + (detailPane.width - slotSide) * 0.5f, topY, slotSide, slotSide);
            GUI.DrawTexture(icon, _slotBg);
            DrawBorder(icon, 2, _goldSoft);
            DrawIcon(icon, _selected, card);

            GUI.Label(new Rect(detailPane.x, icon.yMax + 16f, detailPane.width, nameH), card.Name, _detailName);

            string ownership;
            // With the book item enabled, the text follows the unlock level and active state.
            // Otherwise it reports inventory ownership.
            if (MagiaBookItem.IsEnabled)
                ownership = lvl >= 1
                    ? (MagiaBookState.Active == card.StatsId ? "AKTYWNA  ·  " : "") + "odblokowana"
                    : "zablokowana w Księdze";
            else
                ownership = owned ? "POSIADASZ" : "Brak w ekwipunku";
            GUI.Label(new Rect(detailPane.x, icon.yMax + 16f + nameH, detailPane.width, statsH), ownership, _detailMuted);

            // A null result skips the charges line entirely.
            string charges = ChargesText(card.StatsId);
            if (charges != null)
                GUI.Label(new Rect(detailPane.x, icon.yMax + 16f + nameH + statsH, detailPane.width, statsH), "Ładunki: " + charges, _detailMuted);

            float tabBarH = 44f;
            float paneW = tabPane.width - PillarRuneGap;

            // An unowned rune is summarised at the currently chosen grant level, so its costs
            // preview L1–L4.
            string eitrSum = FormatEitrSummary(card, owned ? lvl : _grantLevel);
            Rect tabRect = new Rect(tabPane.x, tabPane.y, tabPane.width, tabBarH);
            // Tabs are handled before measuring, so a tab changed by this click is measured and
            // drawn in the same frame.
            DrawTabs(tabRect, ref _detailTab);

            Rect content = new Rect(tabPane.x, tabPane.y + tabBarH + 8, tabPane.width, tabPane.height - tabBarH - 8);
            // The content is measured first to decide on a vertical scrollbar. The view width
            // shrinks by 24 with a scrollbar and by 4 without. The view height is never below the
            // visible height minus 4.
            float viewH = MeasureDetailTab(card, eitrSum, paneW, _detailTab);
            bool needsScroll = viewH > content.height;
            _detailScroll = GUI.BeginScrollView(content, _detailScroll, new Rect(0, 0, tabPane.width - (needsScroll ? 24f : 4f), Mathf.Max(viewH, content.height - 4f)), false, needsScroll);
            DrawDetailTabContent(card, eitrSum, paneW, _detailTab);
            GUI.EndScrollView();

            // The bar sits 14 pixels above the card's bottom edge. Its 92-pixel height matches the
            // height reserved in cardH.
            Rect btnBar = new Rect(area.x + margin, area.yMax - 92f - 14f, area.width - margin * 2, 92f);
            DrawRuneActions(btnBar, card);
        }

        /// <summary>
        /// Actions bar: level grant buttons without the book, unlocking with it; the Raidho
        /// anchor reset and the circles list sit above the bar.
        /// </summary>

        private void DrawRuneActions(Rect bar, RuneCard card)
        {
            GUI.DrawTexture(bar, _panelBg);
            DrawBorder(bar, 1, _silverDim);

            // Without the book item, the bar offers four level toggles and a grant button for the
            // selected level.
            if (!MagiaBookItem.IsEnabled)
            {
                float promptW = TutWallY;
                GUI.Label(new Rect(bar.x + 18f, bar.y, promptW, bar.height),
                    "Odblokowanie runy", _barLabel);

                float lvlW = 78f;
                float lvlH = 52f;
                float lvlX = bar.x + 18f + promptW;
                float lvlY = bar.y + (bar.height - lvlH) * 0.5f;
                for (int lv = 1; lv <= 4; lv++)
                {
                    // Toggles are spaced 90 pixels apart (78 plus a 12 gap), so L3 starts at lvlX
                    // + 180.
                    Rect lr = new Rect(lvlX + (lv - 1) * (lvlW + 12f), lvlY, lvlW, lvlH);
                    bool on = _grantLevel == lv;
                    if (GUI.Button(lr, "L" + lv, on ? _lvlOn : _lvlOff))
                        _grantLevel = lv;
                    if (on) DrawBorder(lr, 2, _goldSoft);
                }

                float grantBtnW = Mathf.Clamp(bar.width * 0.30f, PillarCx, 460f);
                float grantBtnH = 60f;
                Rect grant = new Rect(bar.xMax - grantBtnW - 18f,
                    bar.y + (bar.height - grantBtnH) * 0.5f, grantBtnW, grantBtnH);
                DrawBorder(new Rect(grant.x - 2f, grant.y - 2f, grant.width + 4f, grant.height + 4f), 2, _goldSoft);
                if (GUI.Button(grant, "Daj runę  ·  L" + _grantLevel, _btnGrant))
                    TryGrantRune(card, _grantLevel);
            }
            else
            {
                // Loads book state before the unlock level and active rune are read.
                MagiaBookState.EnsureLoaded();
                int lvl = MagiaBookState.GetUnlock(card.StatsId);
                // A rune counts as active only when it is also unlocked.
                bool isActive = MagiaBookState.Active == card.StatsId && lvl >= 1;
                bool hasBook = MagiaBookAccess.HasBookInInventory(Player.m_localPlayer);
                bool testMode = MagiaBookItem.IsTestMode;

                float promptX = bar.x + 18f;
                float promptY = bar.y + (bar.height - 52f) * 0.5f;
                string status;
                if (testMode)
                    status = isActive ? "AKTYWNA  ·  L" + lvl + "  ·  tryb testowy" : "odblok. L" + lvl + "  ·  lewy Alt + kółko = aktywuj";
                else if (lvl <= 0)
                    status = "zablokowana";
                else
                    status = isActive ? "AKTYWNA  ·  L" + lvl + "  ·  lewy Alt + kółko = zmień" : "odblok. L" + lvl + "  ·  lewy Alt + kółko = aktywuj";
                GUI.Label(new Rect(promptX, promptY, bar.width * 0.48f, 52f), status, _barLabel);

                if (!testMode)
                {
                    // A locked rune's next step is level 1. Any unlocked level maps to 5, which is
                    // above 4, so the button reads as unlocked and is disabled.
                    int next = lvl >= 1 ? 5 : 1;
                    float rightW = Mathf.Clamp(bar.width * 0.46f, PillarTexW, 560f);
                    float rightH = 48f;
                    Rect unlock = new Rect(bar.xMax - rightW - 18f,
                        bar.y + (bar.height - rightH) * 0.5f, rightW, rightH);
                    string label;
                    if (!hasBook) label = "Potrzebujesz Księgi Run";
                    else if (next > 4) label = "Odblokowana";
                    else
                    {
                        // The cost comes from the recipe string for the next level. It is
                        // formatted against the local player's inventory.
                        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> reqs =
                            MagiaBookCosts.Parse(MagiaBookCosts.RecipeString(card.StatsId, next));
                        string costShort = MagiaBookCosts.FormatReqs(Player.m_localPlayer, reqs, 0);
                        label = "Odblokuj · " + costShort;
                    }
                    // GUI.enabled greys out the button when the book is missing or nothing is left
                    // to unlock. It is reset afterwards so later controls stay active.
                    GUI.enabled = hasBook && next <= 4;
                    DrawBorder(new Rect(unlock.x - 2f, unlock.y - 2f, unlock.width + 4f, unlock.height + 4f), 2, _goldSoft);
                    if (GUI.Button(unlock, label, _btnGrant))
                        TryUnlockRune(card, next);
                    GUI.enabled = true;
                }
                else
                {
                    GUI.Label(new Rect(bar.xMax - 340f, promptY, PillarTexW, 52f),
                        "Tryb testowy: wszystkie runy · bez kosztów", _barLabel);
                }
            }

            // Both buttons are drawn 10 pixels above the bar. Raidho's goes on the left and the
            // circles button on the right.
            if (card.StatsId == MagiaRuneId.Raidho) DrawRaidhoResetButton(bar);
            DrawMyCirclesButton(bar);
        }

        /// <summary>Button opening the list of the reader's own circles in this world.</summary>

        private void DrawMyCirclesButton(Rect bar)
        {
            // Sized like the Raidho reset button (36% of the bar, 260–420) but aligned to the
            // bar's right edge.
            float w = Mathf.Clamp(bar.width * 0.36f, 260f, 420f);
            float h = 44f;
            Rect r = new Rect(bar.xMax - w - 18f, bar.y - h - 10f, w, h);
            GUI.DrawTexture(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), _panelBg);
            DrawBorder(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), 2, _goldSoft);
            if (GUI.Button(r, "Moje kręgi w tym świecie", _btnGrant))
            {
                // A failure to open the list is logged so the rest of the GUI keeps drawing.
                try { MagiaMyCircles.Open(); }
                catch (Exception e) { MagiaLog.Site("GrimuarUI.DrawMyCirclesButton#1", e); }
            }
        }

        private void DrawRaidhoResetButton(Rect bar)
        {
            Player lp = Player.m_localPlayer;
            // With no local player, no reset button is drawn.
            if (lp == null) return;
            long id = lp.GetPlayerID();
            int count = 0;
            // If counting anchors throws, the button is skipped for this frame.
            try { count = RuneOfRaidho.RaidhoAnchor.CountMine(id); }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.L1354", e); return; }

            float w = Mathf.Clamp(bar.width * 0.36f, 260f, 420f);
            float h = 44f;
            Rect r = new Rect(bar.x + 18f, bar.y - h - 10f, w, h);
            GUI.DrawTexture(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f), _panelBg);
            DrawBorder(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), 2, _goldSoft);

            // The label depends on the count: none, exactly one, or several with the number shown.
            string label = count <= 0
                ? "Reset — brak kotwic"
                : count == 1
                    ? "Reset — wyczyść 1 kotwicę"
                    : string.Format("Reset — wyczyść wszystkie ({0})", count);

            // The button is disabled when there are no anchors to clear.
            GUI.enabled = count > 0;
            if (GUI.Button(r, label, _btnGrant))
            {
                int gone = 0;
                // If dispelling throws, gone stays 0 and the message reports no anchors.
                try { gone = RuneOfRaidho.RaidhoAnchor.DispelAllMine(id); }
                catch (Exception e) { MagiaLog.Site("GrimuarUI.DrawRaidhoResetButton#1", e); }
                lp.Message(MessageHud.MessageType.TopLeft,
                    gone <= 0 ? "Raidho: brak kotwic"
                    : gone == 1 ? "Raidho Reset — zdjęto 1 kotwicę"
                    : string.Format("Raidho Reset — zdjęto {0} kotwice", gone));
            }
            GUI.enabled = true;
        }

        private void DrawTabs(Rect bar, ref int tab)
        {
            float gap = 8f;
            // The width is split evenly after the gaps. An 800-pixel bar with four names gives
            // (800 − 24) / 4 = 194 per tab.
            float w = (bar.width - gap * (TabNames.Length - 1)) / TabNames.Length;
            for (int i = 0; i < TabNames.Length; i++)
            {
                Rect r = new Rect(bar.x + i * (w + gap), bar.y, w, bar.height);
                bool on = tab == i;
                if (GUI.Button(r, MagiaLang.Tr(TabNames[i]), on ? _lvlOn : _lvlOff))
                {
                    tab = i;
                    // Any tab click, including on the active tab, resets the scroll to the top.
                    _detailScroll = Vector2.zero;
                    // Clicking index 3 clears the MagiaRuneStats cache every time, even when that
                    // tab is already selected.
                    if (i == 3) MagiaRuneStats.InvalidateCache();
                }
                if (on) DrawBorder(r, 2, _goldSoft);
            }
        }
    }
}
