/*
 * Draws the transformation and ward-stone views of the rune-circle panel with Unity immediate-mode
 * GUI, and provides static helpers for geometry, text fitting and layout checks. On each frame,
 * SideTrans keeps the editable name in step with the selected item, and DrawTransCentre animates
 * the current and chosen runes. DrawTransStrip shows the cost and runs the transformation, paying
 * eitr, writing the name, and starting the flash that DrawTransCentre plays through _transFlashAt.
 * SelectWard clears the enchant selection, DrawEnchWard lets the player pick a lit rune into
 * _wardRune, and CraftWardStone writes that rune onto a guard stone. The arc texture and ward icon
 * are built lazily and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Panel Kręgu runicznego – przemiana run oraz zaklinanie Kamienia strażniczego.
    /// </summary>
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Builds the arc texture on first use and caches it in s_transArc, so later calls return
        /// the same texture. The texture is white, with the shape carried only in alpha.
        /// </summary>
        internal static Texture2D TransArcTex()
        {
            if (s_transArc != null) return s_transArc;
            const int n = 1024;
            // Mipmaps plus trilinear filtering keep the thin ring smooth when the texture is drawn
            // much smaller than 1024 pixels.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                name = "MR_TransArc"
            };
            var px = new Color32[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are offset by 0.5 so the ring is symmetric about the exact
                    // centre c. r is then the distance as a fraction of the half-size.
                    float dx = x + 0.5f - c, dy = y + 0.5f - c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / c;
                    // The band is 1 at radius 0.86 and falls linearly to 0 at 0.81 and 0.91. For
                    // example, r = 0.885 gives 1 - 0.025/0.05 = 0.5.
                    float ring = 0f, band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.05f);
                    // Smoothstep turns the linear band into a soft-edged profile. The 0.5 from the
                    // previous example stays 0.5, while 0.9 becomes 0.972.
                    band = band * band * (3f - 2f * band);
                    if (band > 0f)
                    {
                        // Atan2 gives an angle in (-π, π], so ang lies in (-0.5, 0.5] turns.
                        float ang = Mathf.Atan2(dy, dx) / (Mathf.PI * 2f);
                        // Adding 1 keeps the value positive before the modulo. Because the modulo
                        // is 0.5, t repeats twice per turn, which draws two opposite arcs. Both
                        // ang = 0.25 and ang = -0.25 give t = 0.5.
                        float t = (((ang + 1f) % 0.5f) / 0.5f);
                        float end = 0.62f;
                        // Only the first 62% of each half-turn is painted; the rest stays
                        // transparent.
                        if (t < end)
                        {
                            // The arc brightens quadratically along its length. At t = 0.5, fade =
                            // (0.5/0.62)² ≈ 0.65.
                            float fade = t / end; fade = fade * fade;
                            // The tail drops to zero within the last 0.04 of t, so each arc ends
                            // sharply but not aliased. At t = 0.6 the tail is 0.5.
                            float tail = Mathf.Clamp01((end - t) / 0.04f);
                            ring = band * fade * tail;
                        }
                    }
                    px[y * n + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(ring) * 255f));
                }
            tex.SetPixels32(px);
            // Recalculates mipmaps from the uploaded pixels and keeps the texture readable.
            tex.Apply(true, false);
            s_transArc = tex;
            return tex;
        }
        /// <summary>
        /// Saves GUI.matrix and GUI.color, rotates around pivot c, and draws a square of radius r.
        /// Both values are then restored, so later GUI calls are neither rotated nor tinted.
        /// </summary>
        static void RotTex(Vector2 c, float r, float deg, Texture2D t, Color col)
        {
            var m = GUI.matrix; var kol = GUI.color;
            GUIUtility.RotateAroundPivot(deg, c);
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, 2f * r, 2f * r), t);
            GUI.matrix = m; GUI.color = kol;
        }
        /// <summary>
        /// Describes what a rune does on the selected item. It returns an empty string when there
        /// is no item or the rune is negative. Enchanted items get the effect for their scope;
        /// amulets get the passive text, with the rune cast through byte to MagiaRuneId.
        /// </summary>
        string TransEffect(int rune)
        {
            if (_transItem == null || rune < 0) return "";
            if (!MagiaAmulet.IsAmulet(_transItem))
                return MagiaEnchant.Effect(rune, MagiaEnchant.Scope(_transItem));
            return MagiaAmuletPassive.Describe((MagiaRuneId)(byte)rune);
        }
        void DrawTransCentre(CircleGeo g, Player p)
        {
            float sc = _sc; var oldC = GUI.color; float t = Time.unscaledTime;
            // Base radius for the arcs, the glow and the cells, taken inside g.Sep.
            float osRr = g.Sep - 6f * sc;
            // Without a valid item, only the prompt is drawn, and no arcs or cells.
            if (!TransItemValid(p))
            {
                GamePanelSkin.Label(new Rect(g.C.x - 160f * sc, g.C.y - 14f * sc, 320f * sc, EnchRowH * sc),
                    "wybierz amulet lub przedmiot po lewej", _mutedCenter);
                return;
            }
            // cur is the rune the item has now. nxt is the chosen target, where -1 means nothing
            // is chosen yet.
            int cur = MagiaChargeable.RuneOf(_transItem), nxt = _transRune;
            var arc = TransArcTex();
            // Uses unscaled time so the animation keeps running while game time is paused. breath
            // swings between 0.5 and 1.0.
            float breath = 0.75f + 0.25f * Mathf.Sin(t * 1.7f);
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.18f * breath);
            GUI.DrawTexture(new Rect(g.C.x - osRr * OrbScale, g.C.y - osRr * OrbScale, osRr * 1.6f, osRr * 1.6f), Glow());
            GUI.color = oldC;
            // Three copies of the same arc texture rotate at different rates and radii; the middle
            // one turns the opposite way, offset by 90°.
            RotTex(g.C, osRr * 0.92f, t * EnchActH, arc, new Color(Gold.r, Gold.g, Gold.b, 0.85f));
            RotTex(g.C, osRr * OrbScale, -t * EnchRowH + 90f, arc,
                new Color(0.62f, 0.7f, 0.92f, SideCompact + 0.2f * breath));
            RotTex(g.C, osRr, t * SecGap + SideBtnH, arc, new Color(1f, 0.9f, 0.65f, 0.45f));

            // _transFlashAt is set by DrawTransStrip after a successful transformation. The glow
            // shows while AnimFullPulse of the elapsed time is positive.
            float pulse = AnimFullPulse(t - _transFlashAt);
            if (pulse > 0f)
            {
                float r = osRr * 1.1f;
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, pulse * 0.6f);
                GUI.DrawTexture(new Rect(g.C.x - r, g.C.y - r, r * 2f, r * 2f), Glow());
                GUI.color = oldC;
            }
            // Cell size is 0.38 of the radius, clamped to 48–96 scaled pixels. With osRr = 200 and
            // sc = 1 the size is 76. With osRr = 100 it would be 38, which is raised to 48.
            float cell = Mathf.Clamp(osRr * 0.38f, 48f * sc, 96f * sc);
            // The two cells sit 0.85 cells left and right of centre, leaving a 0.7-cell gap for
            // the moving dots.
            float dx = cell * 0.85f;
            // The cell row is raised a quarter cell above centre to leave room for the labels
            // below.
            float y = g.C.y - cell * 0.25f;
            var curCell = new Rect(g.C.x - dx - cell / 2f, y - cell / 2f, cell, cell);
            var newCell = new Rect(g.C.x + dx - cell / 2f, y - cell / 2f, cell, cell);
            GUI.DrawTexture(curCell, _cellBg);
            var ic = RuneIcon(cur);
            if (ic != null)
            {
                // The current rune is drawn at 55% alpha, so it reads as the rune being replaced.
                GUI.color = new Color(1f, 1f, 1f, 0.55f);
                GUI.DrawTexture(new Rect(curCell.x + cell * 0.14f, curCell.y + cell * 0.14f,
                    cell * 0.72f, cell * 0.72f), ic, ScaleMode.ScaleToFit);
                GUI.color = oldC;
            }
            // The dots run between the two cells, with a 6-pixel inset from each.
            float lineL = curCell.xMax + 6f * sc, lineR = newCell.x - 6f * sc;
            for (int i = 0; i < 5; i++)
            {
                // Each of the five dots starts a fifth of the way apart and advances 0.6 of the
                // path per second, wrapping at 1. At t = 0, dot 2 has a = 0.4, size 4.6·sc and
                // alpha sin(0.4π) ≈ 0.95.
                float a = (i / 5f + t * 0.6f) % 1f;
                float s = (3f + 4f * a) * sc;
                // Alpha follows sin(aπ), so a dot fades in at the current cell and out at the new
                // one.
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Sin(a * Mathf.PI));
                GUI.DrawTexture(new Rect(Mathf.Lerp(lineL, lineR, a) - s / 2f, y - s / 2f, s, s), Glow());
            }
            GUI.color = oldC;
            // With a target chosen, the new cell gets a breathing glow, the selection background
            // and a frame. Otherwise it shows a dimmed empty cell with "?".
            if (nxt >= 0)
            {
                float gs = cell * (CraftAnimSec + 0.12f * breath);
                GUI.color = new Color(1f, 0.85f, 0.55f, 0.55f);
                GUI.DrawTexture(new Rect(newCell.center.x - gs / 2f, newCell.center.y - gs / 2f, gs, gs), Glow());
                GUI.color = oldC;
                GUI.DrawTexture(newCell, _cellSel); Frame(newCell, _frame);
                var nextIc = RuneIcon(nxt);
                if (nextIc != null) GUI.DrawTexture(new Rect(newCell.x + cell * 0.12f, newCell.y + cell * 0.12f,
                    cell * 0.76f, cell * 0.76f), nextIc, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.35f); GUI.DrawTexture(newCell, _cellBg); GUI.color = oldC;
                GamePanelSkin.Label(newCell, "?", _mutedCenter);
            }

            // Label width spans both cell centres minus a small margin. Each cell gets a name line
            // and, 22 pixels lower, an effect line.
            float labW = dx * 2f - 6f * sc, labY = curCell.yMax + 6f * sc;
            GamePanelSkin.Label(new Rect(curCell.center.x - labW / 2f, labY, labW, EnchGap * sc),
                MagiaAmulet.RuneName(cur), _mutedCenter);
            GamePanelSkin.Label(new Rect(curCell.center.x - labW / 2f, labY + 22f * sc, labW, EnchActH * sc), TransEffect(cur), _mutedCenter);
            // The target name is drawn in gold. When no rune is chosen, the prompt text is shown
            // instead.
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(newCell.center.x - labW / 2f, labY, labW, EnchGap * sc),
                nxt >= 0 ? MagiaAmulet.RuneName(nxt) : "kliknij runę", _mutedCenter);

            // Colour is restored before the effect text, so only the target's name is gold.
            GUI.color = oldC;
            if (nxt >= 0)
                GamePanelSkin.Label(new Rect(newCell.center.x - labW / 2f, labY + 22f * sc, labW, EnchActH * sc), TransEffect(nxt), _mutedCenter);
        }
        /// <summary>
        /// Draws the cost card and the transform button from the rectangles returned by
        /// TransLayout. index 1 is the cost card and index 2 is the button.
        /// </summary>
        void DrawTransStrip(Rect right, Player p)
        {
            float sc = _sc; var oldC = GUI.color;
            Rect[] rs = TransLayout(right, sc);
            MagiaUiSkin.Slice(rs[1], MagiaUiSkin.Card(new Color(0.23f, 0.2f, 0.16f, 1f), new Color(0.13f, 0.125f, 0.12f, 1f),
                new Color(0.59f, 0.49f, 0.31f, 1f), 10), 10f * sc, 12);
            float x = rs[1].x + EnchSmallSize * sc;
            GamePanelSkin.Label(new Rect(x, rs[1].y + 8f * sc, EnchBtnW * sc, ChargeHintH * sc), "Koszt", _lblName);
            // Affordability is checked against MagiaEnergy.Peek. In flow mode the cost line is
            // never tinted red, because no eitr is taken here.
            bool canPay = p != null && CanPay(MagiaEnergy.Peek(p));
            if (MagiaCastFlow.TransOn) canPay = true;
            if (!canPay) GUI.color = new Color(1f, 0.55f, 0.5f);
            GamePanelSkin.Label(new Rect(x, rs[1].y + EnchRowH * sc, rs[2].x - x - 8f * sc, EnchRowH * sc),
                Mathf.RoundToInt(TransCost) + " " + TransUnit, _lblCount);
            GUI.color = oldC;
            // Without a player or a valid item, a disabled button is drawn and the method returns,
            // leaving GUI.enabled back at true.
            if (p == null || !TransItemValid(p))
            {
                GUI.enabled = false;
                GamePanelSkin.Button(rs[2], "Przemień", _btnText, _sc, false);
                GUI.enabled = true;
                return;
            }
            // can gates the button, its glow, and the flow-hold helper that receives the same
            // rectangle.
            bool can = CanTransform(_transItem, _transRune);
            TransFlowHold(p, rs[2], can);
            if (can)
                MagiaUiSkin.GlowAt(rs[2].center, rs[2].width * 0.5f, new Color(Gold.r, Gold.g, Gold.b, 0.25f));
            GUI.enabled = can;
            bool clicked = GamePanelSkin.Button(rs[2],
                _transRune >= 0 ? "Przemień → " + MagiaAmulet.RuneName(_transRune) : "Przemień", _btnText, _sc, false);
            // Precedence makes this ((clicked & can) && !TransOn) || TransFlowGo(can). A plain
            // click acts only outside flow mode, and TransFlowGo is consulted whenever the click
            // path is false.
            if (clicked & can && !MagiaCastFlow.TransOn || TransFlowGo(can))
            {
                // The old rune is read before Transform, so the hint and the log can name both
                // runes.
                int from = MagiaChargeable.RuneOf(_transItem);
                // Affordability is checked again at the moment of action. The hint shows the
                // rounded cost and the player's eitr rounded down.
                if (!MagiaCastFlow.TransOn && !CanPay(MagiaEnergy.Peek(p)))
                {
                    Hint(p, "Przemiana kosztuje " + Mathf.RoundToInt(TransCost) + " eitru – masz " + Mathf.FloorToInt(p.GetEitr()));
                }
                else if (Transform(p.GetInventory(), _transItem, _transRune))
                {
                    // Eitr is taken only after Transform succeeds, and never in flow mode. A
                    // failed transformation therefore costs nothing.
                    if (!MagiaCastFlow.TransOn) MagiaEnergy.Pay(p, TransCost, EnergyUse.Station);
                    string name = MagiaAmulet.CleanName(_transName);
                    // named is false when the cleaned name is empty or ApplyTransName declines. In
                    // that case the hint and log leave the name out.
                    bool named = ApplyTransName(_transItem, name);
                    // Starts the success pulse drawn by DrawTransCentre.
                    _transFlashAt = Time.unscaledTime;
                    Hint(p, "Przemiana: " + MagiaAmulet.RuneName(from) + " → " + MagiaAmulet.RuneName(_transRune)
                        + (named ? " · „" + name + "”" : ""));
                    MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.1): przemiana "
                        + (MagiaAmulet.IsAmulet(_transItem) ? "amuletu" : "zaklętego przedmiotu")
                        + " za " + Mathf.RoundToInt(TransCost) + " eitru " + MagiaAmulet.RuneName(from)
                        + " → " + MagiaAmulet.RuneName(_transRune) + (named ? ", nowa nazwa „" + name + "”" : ""));
                    // Clears the target, so another transformation needs a new rune pick and the
                    // centre falls back to "?".
                    _transRune = -1;
                }
            }
            // Re-enables the GUI for controls drawn after this strip.
            GUI.enabled = true;
        }
        /// <summary>Wpisuje nazwę po przemianie: zaklęty przedmiot przez <c>MagiaEnchant.SetName</c>,
        /// amulet w swoje dane własne. Zwraca czy wpisano.</summary>
        internal static bool ApplyTransName(ItemDrop.ItemData it, string name)
        {
            // Cleans the name here as well as in the caller, so raw text can be passed in. An
            // empty result means nothing is written.
            name = MagiaAmulet.CleanName(name);
            if (it == null || name.Length == 0) return false;
            // A non-amulet is renamed only when it already carries an enchantment. The game's own
            // item name is passed along with the new one.
            if (!MagiaAmulet.IsAmulet(it))
                return MagiaEnchant.Has(it) && MagiaEnchant.SetName(it, name, MagiaChargeable.VanillaName(it));
            // An unchanged amulet name reports false, so the caller doesn't mention a rename that
            // didn't happen.
            if (name == MagiaAmulet.NameOf(it)) return false;
            // m_customData is created on first write, because an item may have none yet.
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData["mr_amulet_nazwa"] = name;
            return true;
        }

        /// <summary>Ucina tekst wielokropkiem, by mieścił się w `w` według miary `width`;
        /// bisekcja po długości.</summary>
        internal static string Ellipsis(string s, Func<string, float> width, float w)
        {
            // Text that is empty or already fits is returned unchanged, with null returned as an
            // empty string.
            if (string.IsNullOrEmpty(s) || width(s) <= w) return s ?? "";
            // Binary search for the longest prefix length lo whose trimmed text plus "…" fits.
            // This relies on width growing with prefix length.
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // mid rounds up, so lo = mid always moves forward and the loop ends. For a
                // 10-character text where 6 characters fit, the steps are mid 5 (fits), 8 (no), 6
                // (fits), 7 (no), giving lo = 6.
                int mid = (lo + hi + 1) / 2;
                if (width(s.Substring(0, mid).TrimEnd() + "…") <= w) lo = mid; else hi = mid - 1;
            }
            // If no prefix fits, lo is 0 and the result is just "…".
            return s.Substring(0, lo).TrimEnd() + "…";
        }
        /// <summary>Skraca napis do szerokości w pikselach w danym stylu.</summary>
        string Fit(string s, GUIStyle st, float w)
        {
            // Without a style there is nothing to measure with, so the text is returned whole.
            // Otherwise the width comes from CalcSize in that style.
            return st == null ? s : Ellipsis(s, x => st.CalcSize(new GUIContent(x)).x, w);
        }
        /// <summary>Pole wpisu nazwy z licznikiem znaków; prawy odstęp pola zostawia
        /// miejsce na licznik.</summary>
        void NameField(float x, ref float y, float w, float sc, string title, string ctl,
            ref string val, string vanilla, int max = 40)
        {
            GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), title, _section);
            y += 36f * sc;
            var rect = new Rect(x, y, w, EnchActH * sc);
            MagiaUiSkin.Slice(rect, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom, MagiaUiSkin.Edge, 10), 10f * sc, 12);
            GUI.SetNextControlName(ctl);
            // _fieldN is created once from _field. Its font and layout settings are copied again
            // on every call, so changes to _field carry over.
            if (_fieldN == null) _fieldN = new GUIStyle(_field);
            _fieldN.font = _field.font; _fieldN.fontSize = _field.fontSize; _fieldN.fontStyle = _field.fontStyle;
            _fieldN.alignment = _field.alignment; _fieldN.clipping = TextClipping.Clip; _fieldN.wordWrap = false;
            // The right padding reserves NameCounterW, so typed text never runs under the
            // character counter drawn on top.
            _fieldN.padding = new RectOffset(_field.padding.left,
                Mathf.RoundToInt(NameCounterW * sc), _field.padding.top, _field.padding.bottom);
            // max is the field's length limit. A null value or result is treated as empty.
            var nv = GUI.TextField(rect, val ?? "", max, _fieldN) ?? "";
            // Line breaks become spaces and angle brackets are dropped, so the stored name stays
            // on one line.
            val = nv.Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "");
            MagiaTextEntry.Mark(ctl);
            // The counter is drawn inside the field's right edge, within the reserved padding.
            var cnt = new Rect(rect.xMax - 70f * sc, rect.y, 62f * sc, rect.height);
            int shown = val.Length;
            GamePanelSkin.Label(cnt, shown + " / " + max, _pickNum);
            y = rect.yMax + 8f * sc;
            // The line naming the game's item is added only when vanilla is not null. The caller
            // passes null for amulets.
            string[] hints = vanilla == null
                ? new[] { "Nazwę możesz zmienić –", "zostaw albo wpisz nową." }
                : new[] { "Nazwę możesz zmienić –", "zostaw albo wpisz nową.", "Przedmiot gry: " + vanilla };
            foreach (var t in hints)
            {
                PickLine(new Rect(x, y, w, EnchGap * sc), t);
                y += EnchGap * sc;
            }
            // Extra spacing after the hints before the next block.
            y += 14f * sc;
        }
        void SideTrans(float x, ref float y, float w, float sc, Player p)
        {
            bool okT = TransItemValid(p);
            // The name is reseeded only when the selected item reference changes. This keeps the
            // player's typing from being overwritten on every frame.
            if (okT && !ReferenceEquals(_transNameFor, _transItem))
            {
                _transNameFor = _transItem;
                _transName = MagiaChargeable.Label(_transItem);
            }
            // The name field appears only for a valid item, but the cost info below is always
            // shown.
            if (okT)
                NameField(x, ref y, w, sc, "Nazwa po przemianie", "MagiaTransName",
                    ref _transName, MagiaAmulet.IsAmulet(_transItem) ? null : MagiaChargeable.VanillaName(_transItem));
            // The cost wording follows flow mode, matching DrawTransStrip, which takes eitr only
            // outside flow mode.
            SideInfo(x, ref y, w, sc, "Przemiana", new[]
            {
                MagiaCastFlow.TransOn ? "Koszt: " + Mathf.RoundToInt(TransCost) + " Y z Twojego przepływu"
                                      : "Koszt: " + Mathf.RoundToInt(TransCost) + " eitru (płacisz Ty)",
                "Po lewej przedmiot, na kręgu nowa runa"
            });
        }

        /// <summary>Test dymny przemiany zaklętego przedmiotu: ta sama runa i runa bez kosztu są
        /// odrzucane, inna runa z kosztem przyjęta z zachowaniem ładunku, jakości, wytrzymałości
        /// i obcych danych; założony przedmiot nie daje się przemienić.</summary>
        internal static bool SmokeEnchTrans()
        {
            // The test builds an item in memory: a one-handed weapon, stack 1, quality 3,
            // durability 77.
            var it = new ItemDrop.ItemData
            {
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon
                },
                m_stack = 1, m_quality = 3, m_durability = 100f * 77f / 100f
            };
            // Over the 24 runes, a is the first rune with a cost, b the second, and c the first
            // without a cost (-1 if none).
            int a = -1, b = -1, c = -1;
            for (int r = 0; r < 24; r++)
            {
                if (MagiaEnchant.CostFor(r) != null)
                {
                    if (a < 0) a = r;
                    else if (b < 0) b = r;
                }
                else if (c < 0)
                    c = r;
            }
            // With fewer than two runes that have a cost, the test cannot run and reports failure.
            if (a < 0 || b < 0) return false;
            MagiaEnchant.Engrave(it, a);
            MagiaEnchant.SetCharge(it, 40f);
            // A foreign custom-data key that must survive the rune change.
            it.m_customData["inny_mod"] = "x";
            // Short-circuiting runs the checks in order: reapplying a must fail, the costless rune
            // c must fail if it exists, and only then must b succeed.
            bool ok = !ApplyRune(it, a) && (c < 0 || !ApplyRune(it, c)) && ApplyRune(it, b);
            // After the change the item must carry b and keep its charge of 40, its quality, its
            // durability and the foreign key.
            ok &= MagiaEnchant.RuneOf(it) == b
                && Mathf.Approximately(MagiaEnchant.ChargeOf(it), 40f)
                && it.m_quality == 3 && Mathf.Approximately(it.m_durability, 100f * 77f / 100f)
                && it.m_customData["inny_mod"] == "x";
            // Once the item is marked equipped, applying another rune must be refused.
            it.m_equipped = true;
            // The non-short-circuit & still runs the equipped check even when ok is already false.
            return ok & !ApplyRune(it, a);
        }

        /// <summary>Ikona Kamienia strażniczego z piece'a gry (prefab "guard_stone");
        /// null, póki scena nie gotowa.</summary>
        static Sprite WardIcon()
        {
            // While the icon is still null and the scene exists, each call tries again. After the
            // first success the cached sprite is returned.
            if (s_wardIcon == null && ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab("guard_stone");
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null) s_wardIcon = piece.m_icon;
            }
            return s_wardIcon;
        }

        /// <summary>Wiersz celu Mocy Strażnika na liście; zwraca true po kliknięciu.</summary>
        bool WardRow(Rect row, float sc)
        {
            // The row is highlighted with the selection background and a frame when ward mode is
            // active or the mouse is over it.
            bool active = _enchWard;
            bool hover = row.Contains(Event.current.mousePosition);
            GUI.DrawTexture(row, active || hover ? _cellSel : _cellBg);
            if (active || hover) Frame(row, _frame);
            var iconR = 64f * sc;
            float pad = 10f * sc;
            DrawSpriteFit(new Rect(row.x + pad, row.center.y - iconR / 2, iconR, iconR), WardIcon());
            float tx = row.x + pad + iconR + pad, tw = row.xMax - pad - tx;
            PickName(new Rect(tx, row.y + 6f * sc, tw, EnchGap * sc),
                new Rect(tx, row.y + 4f * sc, tw, 44f * sc), WardTargetName);
            var prev = GUI.color; GUI.color = Gold;
            PickLine(new Rect(tx, row.y + 48f * sc, tw, 22f * sc), WardTargetLine);
            GUI.color = prev;
            // An invisible button covering the whole row, drawn last, reports the click.
            return GUI.Button(row, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Switches the enchant view to ward mode and clears the item, rune, effect, ward rune and
        /// side text. The next draw then starts from an empty selection.
        /// </summary>
        void SelectWard()
        {
            _enchWard = true;
            _enchItem = null;
            _enchRune = -1;
            _enchFx = null;
            _wardRune = -1;
            _enchSideLines = null;
        }

        /// <summary>Dostępność runy na kamieniu strażniczym – według
        /// <see cref="MagiaWardGunRules.Valid"/>.</summary>
        internal static bool WardLit(int rune) => MagiaWardGunRules.Valid(rune);

        /// <summary>
        /// Draws the 24-rune ring for ward powers, the medallion with the guard-stone icon, the
        /// description block and the craft button.
        /// </summary>
        void DrawEnchWard(Rect card, Player p)
        {
            float sc = _sc; var oldC = GUI.color;
            NormalizeStyles();
            EnchGeo g = EnchLayout(card, sc, EnchFixedBlock(sc), true);
            // With _texOn set, the fixed textured geometry replaces the computed layout.
            if (_texOn) g = TexEnchGeo(sc);
            for (int i = 0; i < 24; i++)
            {
                var pt = RingPos(i, g.C, g.Ring);
                bool lit = WardLit(i), sel = i == _wardRune;
                // The selected rune is drawn larger by RingSelMul. Its click area cellR uses the
                // same enlarged size.
                float sz = sel ? g.Cell * RingSelMul : g.Cell;
                var cellR = new Rect(pt.x - sz / 2f, pt.y - sz / 2f, sz, sz);
                // Runa wsparcia w innym odcieniu niż bojowa.
                DrawRingRune(pt, g.Cell, RuneIcon(i), sel, lit,
                    MagiaWardGunRules.IsSupport(i) ? new Color(0.75f, 0.95f, 0.8f) : Color.white);
                // Only runes accepted by MagiaWardGunRules.Valid can be clicked; the others are
                // drawn unlit.
                if (lit && GUI.Button(cellR, GUIContent.none, GUIStyle.none)) _wardRune = i;
            }

            // Medalion z ikoną Kamienia strażniczego.
            float r = g.Medal;
            GUI.DrawTexture(new Rect(g.C.x - r, g.C.y - r, r * 2f, r * 2f), _orbBig);
            float orbIconR = r * 1.0f;
            DrawSpriteFit(new Rect(g.C.x - orbIconR / 2f, g.C.y - orbIconR * 0.62f,
                orbIconR, orbIconR), WardIcon());
            GamePanelSkin.Label(new Rect(g.C.x - EnchOrbW * sc, g.C.y + orbIconR * 0.42f, 300f * sc,
                EnchGap * sc), "Moc Strażnika", _mutedCenter);

            // Faint white backing behind the text block at 5% alpha.
            GUI.color = new Color(1f, 1f, 1f, 0.05f);
            GUI.DrawTexture(g.Block, Texture2D.whiteTexture);
            GUI.color = oldC;
            float innerX = g.Block.x + SecGap * sc;
            float innerW = g.Block.width - 36f * sc;
            float y0 = g.Block.y + 10f * sc;
            EnsureEnchTextStyles();
            // No selection, or a rune that Find does not resolve, falls back to the general
            // introduction text.
            var gun = _wardRune >= 0 ? MagiaWardGunRules.Find(_wardRune) : null;
            if (gun == null)
            {
                FitRow(new Rect(innerX, y0, innerW, EnchRowH * sc),
                    "Kamień strażniczy – ", "Moc Strażnika", _ed20, oldC);
                y0 += TabH * sc;
                FitLabel(new Rect(innerX, y0, innerW, 44f * sc),
                    "Wybierz jedną z 12 podświetlonych run: bojowe strzelają do wrogich potworów, wsparcia pomagają graczom w 15 m.",
                    _ed18, MagiaTextFitRules.TextSizes);
                y0 += 44f * sc;
                FitLabel(new Rect(innerX, y0, innerW, 44f * sc),
                    "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 14 run), potem postaw młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.",
                    _ed18, MagiaTextFitRules.TextSizes);
            }
            else
            {
                FitRow(new Rect(innerX, y0, innerW, EnchRowH * sc),
                    gun.Name + " · Kamień strażniczy – ", "Moc Strażnika" + (gun.Support ? " (wsparcie)" : " (bojowa)"),
                    _ed20, oldC);
                y0 += TabH * sc;
                FitLabel(new Rect(innerX, y0, innerW, 44f * sc),
                    MagiaWardGunRules.DescOf(gun.Rune), _ed18, MagiaTextFitRules.TextSizes);
                y0 += 44f * sc;
                FitLabel(new Rect(innerX, y0, innerW, 44f * sc),
                    "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 14 run), potem postaw młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.",
                    _ed18, MagiaTextFitRules.TextSizes);
            }
            FitLabel(g.Missing,
                "Uwaga: 1 runa na kamień, najwyżej 2 kamienie z Mocą na gracza. Rozbiórka oddaje kamień z runą.",
                _ed16, MagiaTextFitRules.SmallSizes);

            // Kamień do zaklęcia: wybrany z listy albo pierwszy czysty z plecaka.
            ItemDrop.ItemData ward = _enchItem != null && MagiaWardStone.IsOurs(_enchItem)
                ? _enchItem
                : MagiaWardStone.FindPlainIn(p != null ? p.GetInventory() : null);
            // The same stone choice is repeated in CraftWardStone, so the button and the action
            // target the same stone.
            bool craft = ward != null && _wardRune >= 0
                         && MagiaWardGunRules.Valid(_wardRune);
            // The hint takes the place of the button: first a missing stone is reported, then a
            // missing rune. A null hint means the button is shown.
            string craftHint = ward == null ? "Zrób Kamień strażniczy w Tworzeniu (albo wybierz go z listy)."
                             : _wardRune < 0 ? "Wybierz runę Mocy na kręgu." : null;
            if (craftHint != null)
            {
                FitLabel(g.Btn1, craftHint, _ed16, MagiaTextFitRules.SmallSizes);
            }
            else
            {
                // The button is drawn only when a stone and a rune exist, so whether it is enabled
                // here depends on Valid.
                GUI.enabled = craft;
                if (GamePanelSkin.Button(g.Btn1, "Wytwórz zaklęty kamień", _btnText, _sc, false))
                    CraftWardStone(p);
                GUI.enabled = true;
            }
        }
        void SideWard(float x, ref float y, float w, float sc)
        {
            y += 10f * sc;
            GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Zaklinanie", _section);
            y += 30f * sc + 4f * sc;
            FitLabel(new Rect(x, y, w, 80f * sc),
                "Materiały kamienia: zakładka Tworzenie. Tu wybierasz runę Mocy i wyrywasz ją na kamień z plecaka.",
                _ed18 ?? _lblName, MagiaTextFitRules.TextSizes);
            y += 80f * sc;
        }

        void CraftWardStone(Player p)
        {
            // Conditions are checked again because this runs from a button, so a stale selection
            // does nothing.
            if (p == null || _wardRune < 0 || !MagiaWardGunRules.Valid(_wardRune)) return;
            ItemDrop.ItemData sz = _enchItem != null && MagiaWardStone.IsOurs(_enchItem)
                ? _enchItem : MagiaWardStone.FindPlainIn(p.GetInventory());
            if (sz == null)
            {
                Hint(p, "Brak Kamienia strażniczego – zrób w Tworzeniu");
                return;
            }
            // The rune is written onto the existing stone item.
            MagiaWardStone.SetRune(sz, _wardRune);
            var gun = MagiaWardGunRules.Find(_wardRune);
            // "?" stands in when the rune has no entry in MagiaWardGunRules.
            Hint(p, "Zaklęty kamień strażniczy: " + (gun != null ? gun.Name : "?") + " – postaw młotkiem");
            MagiaRunicznaPlugin.Log?.LogInfo("Krąg (0.40.617): Wytwórz zaklęty kamień – " + (gun != null ? gun.Name : "?"));
        }

        /// <summary>Punkt i-tej z 24 run na okręgu, od góry zgodnie z ruchem wskazówek zegara.</summary>
        internal static Vector2 RuneOnCircle(int i, Vector2 c, float r) =>
            new Vector2(c.x + Mathf.Cos(Mathf.PI / 2f - i * Mathf.PI * 2f / 24f) * r,
                        c.y - Mathf.Sin(Mathf.PI / 2f - i * Mathf.PI * 2f / 24f) * r);

        /// <summary>Punkt k-tego z trzech medalionów na okręgu, pierwszy u góry.</summary>
        internal static Vector2 OrbPos(int k, Vector2 c, float r) =>
            new Vector2(c.x + Mathf.Cos(Mathf.PI / 2f + k * Mathf.PI * 2f / 3f) * r,
                        c.y - Mathf.Sin(Mathf.PI / 2f + k * Mathf.PI * 2f / 3f) * r);

        /// <summary>Indeks wiersza rodzaju w panelu: rodzaje 3–5 trafiają do wierszy 10–12,
        /// pozostałe na 1 + rodzaj.</summary>
        internal static int KindRowIndex(int kind)
        {
            // Kinds 3–5 map to rows 10–12 and every other kind goes to 1 + kind. For example, kind
            // 2 goes to row 3, kind 4 to row 11, and kind -1 to row 0.
            switch (kind)
            {
                case 5: return 12;
                case 4: return 11;
                case 3: return 10;
                default: return 1 + kind;
            }
        }

        /// <summary>Czy wiersz rodzaju jest widoczny: rodzaje 0 i 1 zawsze, rodzaj 3 przy
        /// <see cref="MagiaAmulet.IronEnabled"/>, pierścienie tylko gdy włączone.</summary>
        internal static bool KindRowShown(int kind) =>
            kind == 0 || kind == 1
            || kind == 3 && MagiaAmulet.IronEnabled
            || MagiaRingRules.IsRing(kind) && Array.IndexOf(MagiaAmulet.RingKinds, kind) >= 0
               && MagiaAmulet.RingEnabled(kind);

        /// <summary>Dwa wiersze u dołu karty, jeden nad drugim; zwraca [górny, dolny].</summary>
        internal static Rect[] LeftCraftExtraRects(Rect card, float sc)
        {
            // Rows are inset 10 scaled pixels from the left. Their width is the card width minus
            // ChargeHintH.
            float x = card.x + 10f * sc, w = card.width - ChargeHintH * sc;
            float h = KindRowH * sc, gap = 3f * sc, m = 10f * sc;
            // Od dołu do góry: wiersz auto-zaklinania, nad nim wiersz kastowania.
            var auto = new Rect(x, card.yMax - m - h, w, h);
            // The cast row sits one gap above the auto row. The auto row sits one margin above the
            // card's bottom edge.
            var cast = new Rect(x, auto.y - gap - h, w, h);
            // The top row comes first, matching the order expected by LeftCraftExtraTop and
            // LeftCraftExtraOk.
            return new[] { cast, auto };
        }

        /// <summary>Y górnej krawędzi miejsca nad wierszami z <see cref="LeftCraftExtraRects"/>.</summary>
        internal static float LeftCraftExtraTop(Rect card, float sc)
        {
            var rs = LeftCraftExtraRects(card, sc);
            // Subtracts the same 3-pixel gap used between the rows.
            return rs[0].y - 3f * sc;
        }

        /// <summary>Czy karta jest dość wysoka, a oba wiersze z <see cref="LeftCraftExtraRects"/>
        /// mieszczą się w niej z marginesem i nie nachodzą na siebie.</summary>
        internal static bool LeftCraftExtraOk(Rect card, float sc)
        {
            // A card shorter than EnchBtnW is rejected before any geometry is checked.
            if (card.height < EnchBtnW * sc) return false;
            var rs = LeftCraftExtraRects(card, sc);
            float m = 10f * sc;
            if (rs.Length != 2) return false;
            for (int k = 0; k < 2; k++)
            {
                // Half-pixel tolerances absorb float rounding from scaling.
                if (rs[k].x < card.x + m - 0.5f || rs[k].xMax > card.xMax - m + 0.5f) return false;
                if (rs[k].y < card.y + m - 0.5f || rs[k].yMax > card.yMax - m + 0.5f) return false;
                if (rs[k].height < KindRowH * sc - 0.5f) return false;
            }
            // The top row must end at or above the start of the bottom row and must not overlap
            // it.
            return rs[0].yMax <= rs[1].y + 0.5f && !rs[0].Overlaps(rs[1]);
        }
    }
}
