/*
 * Draws the transformation and ward-stone parts of the rune station panel with immediate-mode GUI,
 * plus shared sidebar rows, text fitting and ring geometry helpers. Transformation keeps its
 * selection in _transItem and _transRune: TransItemValid drops a stale selection before each draw
 * or action, DrawTransCentre animates the current and target rune, and DrawTransStrip charges the
 * cost, calls Transform, renames the item, sets _transFlashAt for the flash and clears the target
 * rune. The ward view keeps _enchWard, _enchItem and _wardRune: DrawEnchWard picks a valid rune on
 * a ring of 24 and CraftWardStone engraves it on a stone. Generated textures and sprites are
 * cached in static fields after their first successful build.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Draws one row per requirement (icon, name trimmed with an ellipsis, and an
        /// owned-over-needed counter) and moves y below each row so the caller can keep stacking
        /// content. k scales the row height and icon size. The counter turns reddish when the owned
        /// count is below the need, and the shown count is capped at 999: 1500 owned against 20
        /// needed reads "999 / 20".
        /// </summary>
        private void SideMaterials(float x, ref float y, float w, float sc, Player p,
            List<KeyValuePair<string, int>> req, float k = 1f)
        {
            // The caller's colour is kept both to restore it after each counter and to serve as
            // the "enough" counter colour.
            var caller = GUI.color;
            foreach (var kv in req)
            {
                var r = new Rect(x, y, w, SideRowH * sc * k);
                int n = MagiaBookInventory.CountExactCached(p, kv.Key);
                GamePanelSkin.Dark(r, sc);
                float ic = 64f * sc * k;
                float pad = 10f * sc * 0.5f;
                DrawSpriteFit(new Rect(r.x + pad, r.center.y - ic / 2f, ic, ic), ItemIcon(kv.Key));
                // The name starts after the left pad, the icon, a second pad and a further
                // half-gap of 5 scaled units.
                float nx = r.x + 2f * pad + ic + 10f * sc * 0.5f;
                float cw = NameCounterW * sc;
                // The name gets whatever width is left after the counter column and the right pad,
                // and Fit trims it to exactly that width.
                GamePanelSkin.Label(new Rect(nx, r.center.y - 13f * sc, r.xMax - nx - cw - pad, 26f * sc),
                    Fit(ItemName(kv.Key), _lblCount, r.xMax - nx - cw - pad), _lblCount);
                GUI.color = n < kv.Value ? new Color(1f, 0.40f, 0.5f) : caller;
                GamePanelSkin.Label(new Rect(r.xMax - cw - pad, r.center.y - 13f * sc, cw, 26f * sc),
                    Mathf.Min(n, 999) + " / " + kv.Value, _pickNum);
                GUI.color = caller;
                // The next row starts 10 scaled units below this one.
                y = r.yMax + 10f * sc;
            }
        }

        /// <summary>
        /// The section header is always drawn and y is always advanced, even when the method
        /// returns right after it because there is no valid item or no rune is chosen.
        /// </summary>
        private void SideRuneProps(float x, ref float y, float w, float sc, Player p)
        {
            GamePanelSkin.Label(new Rect(x, y, w, 30f * sc), "Właściwości runy", _section);
            y += 36f * sc;
            if (!EnchItemValid(p) || _enchRune < 0) return;
            EnsureEnchTextStyles();
            var t = MagiaEnchantTexts.Get(_enchRune, EnchTextScope());
            float cur = MagiaChargeable.Of(_enchItem), cap = MagiaChargeable.Cap(_enchItem);
            // Charge counts only when the item's engraved rune is the selected one; otherwise the
            // stock line shows 0 against the cap, because the current charge belongs to another
            // rune.
            bool eng = MagiaChargeable.RuneOf(_enchItem) == _enchRune;
            var lines = new[]
            {
                t != null ? t.Cost : "",
                MagiaEnchantTexts.StateLine(eng, cur, _enchItem.m_equipped),
                MagiaEnchantTexts.StockLine(eng ? cur : 0f, cap),
                "Ładowanie: Nasycanie albo Gebo-dawca",
            };
            foreach (var s in lines)
            {
                // Empty lines take no space. The cost line is empty when no text entry exists for
                // the rune.
                if (s.Length == 0) continue;
                // Each line is as tall as its wrapped text at width w, but at least 22 scaled
                // units, with a 4-unit gap below it.
                float h = Mathf.Max(22f * sc, _ed16.CalcHeight(new GUIContent(s), w));
                GamePanelSkin.Label(new Rect(x, y, w, h), s, _ed16);
                y += h + 4f * sc;
            }
        }

        /// <summary>
        /// Clears both the item and the target rune when there is no player or inventory, the item
        /// has left the inventory, or it is now equipped. It returns whether a selection remains,
        /// so callers can re-check it each frame before using _transItem.
        /// </summary>
        private bool TransItemValid(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            if (_transItem != null && (inv == null || !inv.ContainsItem(_transItem) || _transItem.m_equipped)) { _transItem = null; _transRune = -1; }
            return _transItem != null;
        }

        /// <summary>
        /// Validates after the picker runs, so an unusable item picked in this same frame is
        /// dropped at once.
        /// </summary>
        private void LeftTrans(float x, float y, float w, Rect card, float sc, Player p, MagiaRuneStationPiece st)
        {
            var L = LeftChargeRects(card, y, sc);
            GamePanelSkin.Label(L[0], "Przemiana", _section);
            Picker(card, L, sc, p, st, true);
            TransItemValid(p);
        }

        /// <summary>
        /// Returns three rects: the column above the track, the cost track, and the action button.
        /// The track is 64 scaled units tall at the bottom, inset by OrbitSec on the sides and
        /// bottom. The button is 240 scaled wide but never wider than the track minus 130, sits
        /// right-aligned 14 units in, and is centred vertically. For example, with sc 1 and a
        /// 300-wide track, w is min(240, 170) = 170.
        /// </summary>
        internal static UnityEngine.Rect[] TransLayout(UnityEngine.Rect right, float sc)
        {
            float o = OrbitSec * sc, b = 64f * sc;
            var track = new UnityEngine.Rect(right.x + o, right.yMax - o - b, right.width - 2f * o, b);
            var col = new UnityEngine.Rect(right.x, right.y, right.width, track.y - right.y - 4f * sc);
            float w = Mathf.Min(240f * sc, track.width - 130f * sc);
            float h = EnchActH * sc;
            var side = new UnityEngine.Rect(track.xMax - 14f * sc - w, track.center.y - h / 2f, w, h);
            return new[] { col, track, side };
        }

        // Łuk przemiany: pierścień z miękkimi krawędziami, jasność rośnie wzdłuż łuku i urywa się przed końcem,
        // dwa takie łuki na pełnym obwodzie.
        internal static UnityEngine.Texture2D TransArcTex()
        {
            // The texture is built only once and then reused from the static field.
            if (s_transArc != null) return s_transArc;
            const int N = 1024;
            UnityEngine.Texture2D t = new UnityEngine.Texture2D(N, N, UnityEngine.TextureFormat.RGBA32, true) { wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Trilinear, anisoLevel = 4, name = "MR_TransArc" };
            var px = new UnityEngine.Color32[N * N];
            float R = N / 2f;
            for (int yy = 0; yy < N; yy++)
                for (int xx = 0; xx < N; xx++)
                {
                    float dx = xx + 0.5f - R, dy = yy + 0.5f - R;
                    // rr is the distance from the centre normalised so that 1 is the edge of the
                    // inscribed circle.
                    float rr = Mathf.Sqrt(dx * dx + dy * dy) / R;
                    float a = 0f;
                    // Alpha peaks at radius 0.86 and falls to zero 0.05 either side; the next line
                    // applies smoothstep to soften the edges. At rr 0.885 the linear value is 0.5,
                    // and smoothstep keeps it at 0.5.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(rr - 0.86f) / 0.05f);
                    ring = ring * ring * (3f - 2f * ring);
                    if (ring > 0f)
                    {
                        // Atan2 over 2π gives (-0.5, 0.5]; adding 1 and taking mod 0.5 folds each
                        // half turn onto [0, 0.5), and dividing rescales it to [0, 1). That
                        // folding is what produces two identical arcs.
                        float ang = (((Mathf.Atan2(dy, dx) / (2f * Mathf.PI)) + 1f) % 0.5f) / 0.5f;
                        float end = 0.62f;
                        if (ang < end)
                        {
                            float u = ang / end;
                            // Brightness grows as u² over the first 62% of each half turn and
                            // fades linearly to zero over the last 0.04 before that end. At ang
                            // 0.31, u is 0.5 and alpha is 0.25 times ring; at ang 0.60 the fade
                            // factor is 0.5.
                            a = ring * (u * u) * Mathf.Clamp01((end - ang) / 0.04f);
                        }
                    }
                    // Pixels are white, with all shape carried in alpha, so GUI.color alone
                    // decides the tint when drawn.
                    px[yy * N + xx] = new UnityEngine.Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
                }
            // Apply(true, false) builds the mip chain and leaves the texture readable.
            t.SetPixels32(px); t.Apply(true, false);
            return s_transArc = t;
        }

        // Obrót tekstury wokół własnego środka.
        private static void RotTex(UnityEngine.Vector2 c, float r, float deg, UnityEngine.Texture2D t, Color col)
        {
            // The GUI matrix and colour must both be restored afterwards; otherwise everything
            // drawn later in the frame would stay rotated and tinted.
            var m = GUI.matrix; var prev = GUI.color;
            UnityEngine.GUIUtility.RotateAroundPivot(deg, c);
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), t);
            GUI.matrix = m; GUI.color = prev;
        }

        /// <summary>
        /// Returns an empty string when nothing is selected or the rune is negative. Amulets
        /// describe their passive for the rune; other items describe the enchant effect for the
        /// item's scope.
        /// </summary>
        private string TransEffect(int rune)
        {
            if (_transItem == null || rune < 0) return "";
            return MagiaAmulet.IsAmulet(_transItem)
                ? MagiaAmuletPassive.Describe((MagiaRuneId)(byte)rune)
                : MagiaEnchant.Effect(rune, MagiaEnchant.Scope(_transItem));
        }

        /// <summary>
        /// Shows a prompt and stops when no valid item is selected. Otherwise it layers a breathing
        /// glow, three arcs turning at different rates, a flash after a transformation, the current
        /// rune cell, five dots drifting toward the target cell, the target cell, and captions with
        /// effect text under both cells.
        /// </summary>
        private void DrawTransCentre(CircleGeo g, Player p)
        {
            float sc = _sc;
            var prev = GUI.color;
            float now = Time.unscaledTime;
            float Rg = g.Sep - 6f * sc;

            if (!TransItemValid(p))
            {
                GamePanelSkin.Label(new Rect(g.C.x - 160f * sc, g.C.y - 14f * sc, 320f * sc, EnchRowH * sc),
                    "wybierz amulet lub przedmiot po lewej", _mutedCenter);
                return;
            }

            int from = MagiaChargeable.RuneOf(_transItem);
            int to = _transRune;
            var arc = TransArcTex();

            // breathe oscillates between 0.5 and 1.0 and modulates several alphas below.
            float breathe = 0.75f + 0.25f * Mathf.Sin(now * 1.7f);
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.18f * breathe);
            GUI.DrawTexture(new Rect(g.C.x - Rg * OrbScale, g.C.y - Rg * OrbScale, Rg * 1.6f, Rg * 1.6f), Glow());
            GUI.color = prev;
            // Rotation angles are proportional to Time.unscaledTime, so the arcs keep turning when
            // the game's time scale is changed or zero.
            RotTex(g.C, Rg * 0.92f, now * EnchActH, arc, new Color(Gold.r, Gold.g, Gold.b, 0.85f));
            RotTex(g.C, Rg * OrbScale, -now * EnchRowH + 90f, arc, new Color(0.62f, 0.7f, 0.92f, SideCompact + 0.2f * breathe));
            RotTex(g.C, Rg, now * SecGap + SideBtnH, arc, new Color(1f, 0.9f, 0.65f, 0.45f));

            // Błysk po Przemień.
            float pul = AnimFullPulse(now - _transFlashAt);
            // pul is positive only for a short while after _transFlashAt is set by a successful
            // transformation in DrawTransStrip.
            if (pul > 0f)
            {
                float sz = Rg * 1.10f;
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, pul * 0.6f);
                GUI.DrawTexture(new Rect(g.C.x - sz, g.C.y - sz, sz * 2f, sz * 2f), Glow());
                GUI.color = prev;
            }

            // The cell size is 38% of Rg, clamped to 48–96 scaled units, and each cell centre sits
            // od from the middle. With sc 1 and Rg 200, os is 76 and od is 64.6.
            float os = Mathf.Clamp(Rg * 0.38f, 48f * sc, 96f * sc), od = os * 0.85f;
            float cx = g.C.x - od, nx = g.C.x + od, oy = g.C.y - os * 0.25f;
            var oldR = new Rect(cx - os / 2f, oy - os / 2f, os, os);
            var newR = new Rect(nx - os / 2f, oy - os / 2f, os, os);
            GUI.DrawTexture(oldR, _cellBg);
            var fromTex = RuneIcon(from);
            if (fromTex != null)
            {
                GUI.color = new Color(1f, 1f, 1f, SideCompact);
                GUI.DrawTexture(new Rect(oldR.x + os * 0.14f, oldR.y + os * 0.14f, os * 0.72f, os * 0.72f), fromTex, ScaleMode.ScaleToFit);
                GUI.color = prev;
            }
            float frx = oldR.xMax + 6f * sc, tox = newR.x - 6f * sc;
            // The five dots are evenly spaced in phase and cross at 0.6 cycles per second, growing
            // from 3 to 7 scaled units. Alpha is sin(tπ), so they fade in and out at both ends. At
            // now 0, dot 2 has t 0.4, size 4.6 and alpha about 0.95.
            for (int s = 0; s < 5; s++)
            {
                float t = (s / 5f + now * 0.6f) % 1f, dsz = (3f + 4f * t) * sc;
                GUI.color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Sin(t * Mathf.PI));
                GUI.DrawTexture(new Rect(Mathf.Lerp(frx, tox, t) - dsz / 2f, oy - dsz / 2f, dsz, dsz), Glow());
            }
            GUI.color = prev;
            // With a target chosen, the right cell glows and is framed with the rune icon; without
            // one it is a dim cell showing "?".
            if (to >= 0)
            {
                float wt = os * (CraftAnimSec + 0.12f * breathe);
                GUI.color = new Color(1f, 0.85f, SideCompact, SideCompact);
                GUI.DrawTexture(new Rect(newR.center.x - wt / 2f, newR.center.y - wt / 2f, wt, wt), Glow());
                GUI.color = prev;
                GUI.DrawTexture(newR, _cellSel);
                Frame(newR, _frame);
                var toTex = RuneIcon(to);
                if (toTex != null)
                    GUI.DrawTexture(new Rect(newR.x + os * 0.12f, newR.y + os * 0.12f, os * 0.76f, os * 0.76f), toTex, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.35f);
                GUI.DrawTexture(newR, _cellBg);
                GUI.color = prev;
                GamePanelSkin.Label(newR, "?", _mutedCenter);
            }
            // Podpisy runy obecnej i docelowej oraz ich efekty, pod ikonami.
            float cw = od * 2f - 6f * sc, ly = oldR.yMax + 6f * sc;
            // Caption width cw is twice od minus a gap, so the two caption columns meet near the
            // centre without overlapping.
            GamePanelSkin.Label(new Rect(cx - cw / 2f, ly, cw, EnchGap * sc), MagiaAmulet.RuneName(from), _mutedCenter);
            GamePanelSkin.Label(new Rect(cx - cw / 2f, ly + 22f * sc, cw, EnchActH * sc), TransEffect(from), _mutedCenter);
            GUI.color = Gold;
            GamePanelSkin.Label(new Rect(nx - cw / 2f, ly, cw, EnchGap * sc), to >= 0 ? MagiaAmulet.RuneName(to) : "kliknij runę", _mutedCenter);
            GUI.color = prev;
            if (to >= 0)
                GamePanelSkin.Label(new Rect(nx - cw / 2f, ly + 22f * sc, cw, EnchActH * sc), TransEffect(to), _mutedCenter);
        }

        /// <summary>
        /// Draws the cost track and the transform button. Activation by click or by TransFlowGo
        /// re-checks payment, runs Transform, charges only on success, optionally renames, starts
        /// the flash, logs, and clears the target rune.
        /// </summary>
        private void DrawTransStrip(Rect right, Player p)
        {
            float sc = _sc;
            var prev = GUI.color;
            var lay = TransLayout(right, sc);
            MagiaUiSkin.Slice(lay[1], MagiaUiSkin.Card(new Color(0.23f, 0.20f, 0.16f, 1f),
                new Color(0.13f, 0.125f, 0.12f, 1f), new Color(0.59f, 0.49f, 0.31f, 1f), 10), 10f * sc, 12);
            float cx = lay[1].x + EnchSmallSize * sc;
            GamePanelSkin.Label(new Rect(cx, lay[1].y + 8f * sc, EnchBtnW * sc, ChargeHintH * sc), "Koszt", _lblName);
            bool ok = p != null && CanPay(MagiaEnergy.Peek(p));
            // While MagiaCastFlow.TransOn is set, the cost is neither shown as unaffordable nor
            // charged.
            if (MagiaCastFlow.TransOn) ok = true;
            if (!ok) GUI.color = new Color(1f, SideCompact, 0.5f);
            GamePanelSkin.Label(new Rect(cx, lay[1].y + EnchRowH * sc, lay[2].x - cx - 8f * sc, EnchRowH * sc), Mathf.RoundToInt(TransCost) + " " + TransUnit, _lblCount);
            GUI.color = prev;

            // With no player or no valid item, the button is drawn disabled and GUI.enabled is
            // restored before the early return.
            if (p == null || !TransItemValid(p)) { GUI.enabled = false; GamePanelSkin.Button(lay[2], "Przemień", _btnText, _sc, false); GUI.enabled = true; return; }
            bool canOrder = CanTransform(_transItem, _transRune);
            TransFlowHold(p, lay[2], canOrder);
            if (canOrder) MagiaUiSkin.GlowAt(lay[2].center, lay[2].width * 0.5f, new UnityEngine.Color(Gold.r, Gold.g, Gold.b, 0.25f));
            GUI.enabled = canOrder;
            // The action fires either on a button click, when ordering is allowed and the flow is
            // off, or when TransFlowGo reports completion.
            if ((GamePanelSkin.Button(lay[2], _transRune >= 0 ? "Przemień → " + MagiaAmulet.RuneName(_transRune) : "Przemień", _btnText, _sc, false)
                 && canOrder && !MagiaCastFlow.TransOn)
                || TransFlowGo(canOrder))
            {
                // The old rune is read before Transform, because afterwards the item carries the
                // new one.
                int from = MagiaChargeable.RuneOf(_transItem);
                if (!MagiaCastFlow.TransOn && !CanPay(MagiaEnergy.Peek(p))) Hint(p, "Przemiana kosztuje " + Mathf.RoundToInt(TransCost) + " eitru – masz " + Mathf.FloorToInt(p.GetEitr()));
                else if (Transform(p.GetInventory(), _transItem, _transRune))
                {
                    // Payment happens only after Transform succeeds, so a failed attempt costs
                    // nothing.
                    if (!MagiaCastFlow.TransOn) MagiaEnergy.Pay(p, TransCost, EnergyUse.Station);
                    string nowa = MagiaAmulet.CleanName(_transName);
                    // Renaming is optional; an empty or unchanged name returns false, and the hint
                    // then omits the name part.
                    bool renamed = ApplyTransName(_transItem, nowa);
                    _transFlashAt = Time.unscaledTime;
                    Hint(p, "Przemiana: " + MagiaAmulet.RuneName(from) + " → " + MagiaAmulet.RuneName(_transRune) + (renamed ? " · „" + nowa + "”" : ""));
                    MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.1): przemiana {(MagiaAmulet.IsAmulet(_transItem) ? "amuletu" : "zaklętego przedmiotu")} za {Mathf.RoundToInt(TransCost)} eitru {MagiaAmulet.RuneName(from)} → {MagiaAmulet.RuneName(_transRune)}{(renamed ? $", nowa nazwa „{nowa}”" : "")}");
                    // Kolejna przemiana wymaga ponownego wyboru runy.
                    _transRune = -1;
                }
            }
            // Resets the enabled state that was set to canOrder above.
            GUI.enabled = true;
        }

        /// <summary>
        /// Cleans the name first and returns false for a null item or an empty result. Non-amulets
        /// are renamed only if they carry an enchant, passing the base name from VanillaName.
        /// Amulets return false when the name is unchanged; otherwise the name is stored in custom
        /// data, creating the dictionary if it is missing.
        /// </summary>
        internal static bool ApplyTransName(ItemDrop.ItemData it, string name)
        {
            name = MagiaAmulet.CleanName(name);
            if (it == null || name.Length == 0) return false;
            if (!MagiaAmulet.IsAmulet(it)) return MagiaEnchant.Has(it) && MagiaEnchant.SetName(it, name, MagiaChargeable.VanillaName(it));
            if (name == MagiaAmulet.NameOf(it)) return false;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData["mr_amulet_nazwa"] = name;
            return true;
        }

        // Przycięcie z "…": najdłuższy pasujący prefiks szukany bisekcją.
        internal static string Ellipsis(string s, System.Func<string, float> width, float w)
        {
            // Text that already fits is returned as is, and null becomes an empty string.
            if (string.IsNullOrEmpty(s) || width(s) <= w) return s ?? "";
            // Binary search for the longest prefix length whose trimmed prefix plus "…" fits; m
            // rounds up so the loop always ends. For "Amulet", where "Amul…" fits but "Amule…"
            // does not: lo 0, hi 6 leads to m 3 (fits) and m 5 (too wide), then m 4 (fits), giving
            // "Amul…". If no prefix fits, only "…" is returned.
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                int m = (lo + hi + 1) / 2;
                if (width(s.Substring(0, m).TrimEnd() + "…") <= w) lo = m; else hi = m - 1;
            }
            return s.Substring(0, lo).TrimEnd() + "…";
        }
        private string Fit(string s, GUIStyle st, float w)
        {
            // A null style leaves the text untouched; otherwise width is measured with the style's
            // CalcSize.
            return st == null ? s : Ellipsis(s, x => st.CalcSize(new GUIContent(x)).x, w);
        }

        /// <summary>
        /// Self-check on a one-handed weapon of quality 3 with durability 77. It finds the first
        /// two runes with an enchant cost and the first without one, and returns false if fewer
        /// than two are costed. It engraves the first rune, sets a charge and adds an unrelated
        /// custom key. It then expects that re-applying the same rune fails, the costless rune
        /// fails, and switching to the second succeeds while charge, quality, durability and the
        /// extra key are kept.
        /// </summary>
        internal static bool SmokeEnchTrans()
        {
            var hit = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon }, m_stack = 1, m_quality = 3, m_durability = 77f };
            int cheap = -1, cheap2 = -1, forbidden = -1;
            // The else-if chain makes cheap2 the second costed rune and forbidden the first rune
            // without a cost.
            for (int r = 0; r < 24; r++)
            {
                bool ok = MagiaEnchant.CostFor(r) != null;
                if (ok && cheap < 0) cheap = r;
                else if (ok && cheap2 < 0) cheap2 = r;
                else if (!ok && forbidden < 0) forbidden = r;
            }
            if (cheap < 0 || cheap2 < 0) return false;
            MagiaEnchant.Engrave(hit, cheap);
            MagiaEnchant.SetCharge(hit, EnchActH);
            hit.m_customData["inny_mod"] = "x";
            bool ok_ = !ApplyRune(hit, cheap) && (forbidden < 0 || !ApplyRune(hit, forbidden)) && ApplyRune(hit, cheap2)
                && MagiaEnchant.RuneOf(hit) == cheap2 && Mathf.Approximately(MagiaEnchant.ChargeOf(hit), EnchActH)
                && hit.m_quality == 3 && Mathf.Approximately(hit.m_durability, 77f)
                && hit.m_customData["inny_mod"] == "x";
            hit.m_equipped = true;
            // Non-short-circuit & means the equipped-item check always runs, and it must refuse
            // the rune for the test to pass.
            return ok_ & !ApplyRune(hit, cheap);
        }

        /// <summary>
        /// Recounts valid runes each time the property is read.
        /// </summary>
        internal static string WardTargetLine { get { return "Moc Strażnika · " + WardRuneCount() + " run"; } }

        /// <summary>
        /// Counts the runes 0–23 for which MagiaWardGunRules.Valid returns true.
        /// </summary>
        internal static int WardRuneCount()
        {
            int n = 0;
            for (int r = 0; r < 24; r++) if (MagiaWardGunRules.Valid(r)) n++;
            return n;
        }

        private static UnityEngine.Sprite HeartCraftIcon()
        {
            if (s_heartCraft != null) return s_heartCraft;
            // A null texture returns null without caching, so the next call tries again.
            try { var t = MagiaAltarModel.HeartTexture(true, 64); if (t == null) return null; s_heartCraft = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0f, 0f, t.width, t.height), new UnityEngine.Vector2(0.5f, 0.5f), EnchMissMin, 0u, UnityEngine.SpriteMeshType.Tight); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaRuneStationPanel.HeartCraftIcon", ex); }
            return s_heartCraft;
        }

        private static UnityEngine.Sprite WardIcon()
        {
            // Taken from the "guard_stone" prefab's Piece icon. It returns null while there is no
            // scene, and nothing is cached until an icon is found.
            if (s_wardIcon != null || ZNetScene.instance == null) return s_wardIcon;
            var pkA = ZNetScene.instance.GetPrefab("guard_stone");
            var pk = pkA != null ? pkA.GetComponent<Piece>() : null;
            if (pk != null) s_wardIcon = pk.m_icon;
            return s_wardIcon;
        }

        /// <summary>
        /// Highlights the row when ward mode is on or the row is hovered, and clamps the stone
        /// count to at least 0. The gold line shows the general target text unless a selected ward
        /// stone already has a rune. Returns true on a click, caught by an invisible button drawn
        /// last over the whole row.
        /// </summary>
        private bool WardRow(Rect row, float sc, int count)
        {
            bool on = _enchWard, hv = row.Contains(Event.current.mousePosition);
            GUI.DrawTexture(row, (on || hv) ? _cellSel : _cellBg);
            if (on || hv) Frame(row, _frame);
            float ic = 64f * sc, pad = 10f * sc;
            DrawSpriteFit(new Rect(row.x + pad, row.center.y - ic / 2f, ic, ic), WardIcon());
            float nx = row.x + pad + ic + pad, nw = row.xMax - pad - nx;
            string nm = "Runiczny kamień strażniczy ×" + Mathf.Max(0, count);
            PickName(new Rect(nx, row.y + 6f * sc, nw, EnchGap * sc), new Rect(nx, row.y + 4f * sc, nw, 44f * sc), nm);
            int pick = -1;
            if (_enchWard && _enchItem != null && MagiaWardStone.IsOurs(_enchItem)) pick = MagiaWardStone.RuneOf(_enchItem);
            string lt = WardTargetLine;
            if (pick >= 0)
            {
                var gun = MagiaWardGunRules.Find(pick);
                lt = MagiaAmulet.RuneName(pick) + (gun != null ? " · " + gun.Name : "");
            }
            Color Gld = GUI.color; GUI.color = Gold;
            PickLine(new Rect(nx, row.y + 48f * sc, nw, 22f * sc), lt);
            GUI.color = Gld;
            return GUI.Button(row, GUIContent.none, GUIStyle.none);
        }
        private void SelectWard(Inventory inv = null)
        {
            // Entering ward mode clears the enchant rune, effect, side lines and ward rune. The
            // stone selection prefers a plain stone and falls back to any stone.
            _enchWard = true; _enchRune = -1; _enchFx = null; _wardRune = -1;
            _enchSideLines = null; _enchItem = MagiaWardStone.FindPlainIn(inv) ?? MagiaWardStone.FindAnyIn(inv);
        }

        internal static bool WardLit(int rune) { return MagiaWardGunRules.Valid(rune); }

        /// <summary>
        /// Draws a ring of 24 runes, where only valid ones react to clicks, the selected one is
        /// enlarged and support runes are tinted. Then it draws the central medal with the ward
        /// icon, a text block about the selection, a usage note, and either the reason engraving is
        /// blocked or the engrave button.
        /// </summary>
        private void DrawEnchWard(Rect card, Player p)
        {
            float sc = _sc;
            var prev = GUI.color;
            NormalizeStyles();
            EnchGeo l = EnchLayout(card, sc, EnchFixedBlock(sc), true);
            // With _texOn, the computed layout is replaced by the geometry from TexEnchGeo.
            if (_texOn) l = TexEnchGeo(sc);
            for (int k = 0; k < 24; k++)
            {
                var gp = RingPos(k, l.C, l.Ring);
                bool ok = WardLit(k), sel = k == _wardRune;
                float szz = sel ? l.Cell * RingSelMul : l.Cell;
                var r = new Rect(gp.x - szz / 2f, gp.y - szz / 2f, szz, szz);
                DrawRingRune(gp, l.Cell, RuneIcon(k), sel, ok, MagiaWardGunRules.IsSupport(k) ? new Color(0.75f, 0.95f, OrbScale) : Color.white);
                // Invalid runes are still drawn but get no button, so they cannot be selected.
                if (ok && GUI.Button(r, GUIContent.none, GUIStyle.none)) _wardRune = k;
            }
            float d = l.Medal;
            GUI.DrawTexture(new Rect(l.C.x - d, l.C.y - d, d * 2f, d * 2f), _orbBig);
            float ss = d * 1.0f;
            DrawSpriteFit(new Rect(l.C.x - ss / 2f, l.C.y - ss * 0.62f, ss, ss), WardIcon());
            GamePanelSkin.Label(new Rect(l.C.x - EnchOrbW * sc, l.C.y + ss * 0.42f, 300f * sc, EnchGap * sc), "Moc Strażnika", _mutedCenter);

            // A 5% white wash marks the text block area.
            GUI.color = new UnityEngine.Color(1f, 1f, 1f, 0.05f);
            GUI.DrawTexture(l.Block, UnityEngine.Texture2D.whiteTexture);
            GUI.color = prev;
            float x = l.Block.x + SecGap * sc, w = l.Block.width - 36f * sc, y = l.Block.y + 10f * sc;
            EnsureEnchTextStyles();
            var cur = _wardRune >= 0 ? MagiaWardGunRules.Find(_wardRune) : null;
            if (cur == null)
            {
                FitRow(new Rect(x, y, w, EnchRowH * sc), "Runiczny kamień strażniczy – ", "Moc Strażnika", _ed20, prev);
                y += TabH * sc;
                FitLabel(new Rect(x, y, w, 44f * sc), "Wybierz jedną z 12 podświetlonych run: bojowe strzelają do wrogich potworów, wsparcia pomagają graczom w 15 m.", _ed18, MagiaTextFitRules.TextSizes);
                y += 44f * sc;
                FitLabel(new Rect(x, y, w, 44f * sc), "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 24 run), potem użyj przedmiotu z ekwipunku lub paska. Możesz również stawiać młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.", _ed18, MagiaTextFitRules.TextSizes);
            }
            else
            {
                FitRow(new Rect(x, y, w, EnchRowH * sc), cur.Name + " · Runiczny kamień strażniczy – ",
                    "Moc Strażnika" + (cur.Support ? " (wsparcie)" : " (bojowa)"), _ed20, prev);
                y += TabH * sc;
                FitLabel(new Rect(x, y, w, 44f * sc), MagiaWardGunRules.DescOf(cur.Rune), _ed18, MagiaTextFitRules.TextSizes);
                y += 44f * sc;
                FitLabel(new Rect(x, y, w, 44f * sc), "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 24 run), potem użyj przedmiotu z ekwipunku lub paska. Możesz również stawiać młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.", _ed18, MagiaTextFitRules.TextSizes);
            }
            FitLabel(l.Missing, "Uwaga: 1 runa na kamień, najwyżej 5 kamieni z Mocą na gracza. Rozbiórka oddaje kamień (z runą, jeśli była) – pełny koszt craftu.", _ed16, MagiaTextFitRules.SmallSizes);
            // The current selection is used if it is a ward stone; otherwise the first plain stone
            // in the inventory.
            ItemDrop.ItemData stone = _enchItem != null && MagiaWardStone.IsOurs(_enchItem) ? _enchItem
                : MagiaWardStone.FindPlainIn(p != null ? p.GetInventory() : null);
            bool readyEnchant = stone != null && _wardRune >= 0 && MagiaWardGunRules.Valid(_wardRune);
            // A missing stone is reported before a missing rune, and either message replaces the
            // button.
            string why = stone == null ? "Zrób Kamień strażniczy w Tworzeniu (albo wybierz go z listy)." : _wardRune < 0 ? "Wybierz runę Mocy na kręgu." : null;
            if (why != null) { FitLabel(l.Btn1, why, _ed16, MagiaTextFitRules.SmallSizes); return; }
            GUI.enabled = readyEnchant;
            if (GamePanelSkin.Button(l.Btn1, "Wyryj", _btnText, _sc, false)) CraftWardStone(p);
            GUI.enabled = true;
        }

        // Runa + Kamień strażniczy → kamień z wyrytą Mocą; najpierw wybrany kamień, potem pierwszy pasujący.
        private void CraftWardStone(Player p)
        {
            if (p == null || _wardRune < 0 || !MagiaWardGunRules.Valid(_wardRune)) return;
            Inventory inv = p.GetInventory();
            // The selected stone is used only if it is a ward stone, still in the inventory, and
            // not equipped.
            ItemDrop.ItemData stone = _enchItem != null && MagiaWardStone.IsOurs(_enchItem) && inv != null && inv.ContainsItem(_enchItem) && !_enchItem.m_equipped ? _enchItem : null;
            if (stone == null) stone = MagiaWardStone.FindPlainIn(inv) ?? MagiaWardStone.FindAnyIn(inv);
            // The hint separates having no stones from having stones that could not be chosen.
            if (stone == null) { Hint(p, MagiaWardStone.CountIn(inv) <= 0 ? "Brak Kamienia strażniczego – zrób w Tworzeniu" : "Nie udało się wybrać kamienia"); return; }
            if (!MagiaWardStone.SetRune(stone, _wardRune, inv)) { Hint(p, "Nie udało się wyryć runy"); return; }
            // After engraving, the stone becomes the selection, so WardRow shows its rune and gun
            // name.
            _enchItem = stone;
            var gun = MagiaWardGunRules.Find(_wardRune);
            Hint(p, "Runiczny kamień strażniczy: " + (gun != null ? gun.Name : "?") + " – użyj z ekwipunku lub paska");
            MagiaRunicznaPlugin.Log?.LogInfo($"Krąg (0.40.743): wyryto {(gun != null ? gun.Name : "?")} na kamień (RuneOf={MagiaWardStone.RuneOf(stone)})");
        }

        /// <summary>
        /// Index 0 sits at the top of the circle, and each index steps 2π/EnchGap further. Because
        /// GUI y grows downward and sin is subtracted, successive indices run clockwise on screen.
        /// </summary>
        internal static UnityEngine.Vector2 RuneOnCircle(int i, UnityEngine.Vector2 c, float r)
        {
            float a = Mathf.PI / 2f - i * Mathf.PI * 2f / EnchGap;
            return new UnityEngine.Vector2(c.x + Mathf.Cos(a) * r, c.y - Mathf.Sin(a) * r);
        }
        /// <summary>
        /// Three points 120° apart, starting at the top and running counter-clockwise on screen: k
        /// 1 lands at about (c.x − 0.87r, c.y + 0.5r), lower left.
        /// </summary>
        internal static UnityEngine.Vector2 OrbPos(int k, UnityEngine.Vector2 c, float r)
        {
            float a = Mathf.PI / 2f + k * Mathf.PI * 2f / 3f;
            return new UnityEngine.Vector2(c.x + Mathf.Cos(a) * r, c.y - Mathf.Sin(a) * r);
        }
    }
}
