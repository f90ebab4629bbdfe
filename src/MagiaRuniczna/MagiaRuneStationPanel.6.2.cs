/*
 * Drives the rune station panel's actions and its background-texture layout. Engrave, PutExact and
 * the transform helpers check an item, then change its custom data, its inventory or the station.
 * The animation helpers are pure functions of unscaled time. DrawGuiTex loads the texture once and
 * computes geometry from the screen size. It sets _texOn only while it draws, so RingPos follows
 * the texture layout during that time. The side-column boxes pass one y cursor by ref through
 * BoxTitle, BoxLines and the material helpers, and each call moves it down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MagiaRuniczna
{
    // Panel stanowiska runicznego.
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        /// <summary>
        /// Engraves the selected rune on the selected item. It checks the block reason first, then
        /// takes the materials, so a blocked attempt costs nothing. If materials cannot be removed,
        /// nothing is engraved and only a hint is shown.
        /// </summary>
        void Engrave(Player p, List<KeyValuePair<string, int>> req)
        {
            // Snapshots the selection fields so every later step works on the same item and rune.
            ItemDrop.ItemData item = _enchItem;
            int rune = _enchRune;
            if (p == null || item == null || req == null)
            {
                return;
            }
            // EngraveBlock gets the cached has-materials result. Any non-null reason stops here
            // silently, with nothing taken.
            string form = EngraveBlock(item, rune, MagiaBookInventory.HasExactCached(p, req));
            if (form != null)
            {
                return;
            }
            if (!MagiaBookInventory.TakeExactWithChests(p, req))
            {
                Hint(p, "Brak materiałów");
                return;
            }
            // The spent level is read before Engrave changes the item, so AfterEngrave can compare
            // old and new. An item without an enchant counts as 0.
            int spentBefore = MagiaEnchant.Has(item) ? MagiaEnchantLevels.SpentOf(item) : 0;
            MagiaEnchant.Engrave(item, rune);
            AfterEngrave(p, item, spentBefore);
            // _enchName holds text typed for whichever item _enchNameFor names. The name is
            // applied only when that is the item just engraved.
            if (_enchNameFor == item)
            {
                MagiaEnchant.SetName(item, _enchName, MagiaChargeable.VanillaName(item));
            }
            // Records the engrave moment on the unscaled clock, the same clock the animation
            // helpers use.
            _enchFlashAt = Time.unscaledTime;
            Hint(p, "Wyryto runę " + MagiaAmulet.RuneName(rune) + " – naładuj ją (Nasycanie albo Gebo-dawca)");
            if (MagiaRunicznaPlugin.Log != null)
            {
                MagiaRunicznaPlugin.Log.LogInfo("Krąg (0.37.37): wyryto " + MagiaAmulet.RuneName(rune)
                    + " na " + MagiaChargeable.Label(item) + " (" + MagiaEnchant.ScopeName(MagiaEnchant.Scope(item)) + ")");
            }
        }

        /// <summary>
        /// Example: FedText(2, 5) gives "Gebo-dawca ładuje 2 z 5".
        /// </summary>
        internal static string FedText(int fed, int all)
        {
            return "Gebo-dawca ładuje " + fed + " z " + all;
        }
        // Odłożenie przedmiotu z inwentarza na stanowisko.
        internal static bool PutExact(Inventory inv, ItemDrop.ItemData it, MagiaRuneStationPiece st)
        {
            // Refuses null arguments, items not in this inventory and equipped items. In every
            // refusal the inventory is left untouched.
            if (inv == null || it == null || st == null || !inv.ContainsItem(it) || it.m_equipped)
            {
                return false;
            }
            // Book items have their enchant data stripped and are refused with a hint.
            if (MagiaBookAccess.IsBookItem(it))
            {
                MagiaEnchant.StripBook(it);
                Hint(Player.m_localPlayer, "Księgi run nie można zaklinać");
                return false;
            }
            // Enchanted non-amulets travel as a sealed blob. An empty serialization aborts before
            // removal, so the item stays in the inventory.
            if (MagiaEnchant.Has(it) && !MagiaAmulet.IsAmulet(it))
            {
                string sealBlob = MagiaEnchant.Serialize(it);
                if (sealBlob.Length == 0)
                {
                    return false;
                }
                int sealRune = MagiaEnchant.RuneOf(it);
                string sealName = MagiaChargeable.Label(it);
                float sealCharge = MagiaEnchant.ChargeOf(it);
                string sealPrefab = MagiaEnchant.PrefabOf(it);
                // All values are read before removal. If removal fails, nothing is sent to the
                // station.
                if (!inv.RemoveItem(it))
                {
                    return false;
                }
                // Kind 2 marks a sealed enchanted item. The blob takes the place of the packed
                // levels, and the prefab is sent with it.
                st.RequestPut(sealRune, sealName, sealCharge, 2, sealBlob, sealPrefab);
                return true;
            }
            // Amulet path: rune, name, charge, kind and packed enchant levels are read while the
            // item is still present. The prefab argument is left empty.
            int rune = MagiaAmulet.RuneOf(it);
            string name = MagiaAmulet.NameOf(it);
            float charge = MagiaAmulet.ChargeOf(it);
            int kind = MagiaAmulet.KindOf(it);
            string spent = MagiaEnchantLevels.Pack(it);
            if (!inv.RemoveItem(it))
            {
                return false;
            }
            st.RequestPut(rune, name, charge, kind, spent, "");
            return true;
        }
        // ===== animacje runy zielonej (czyste tętna Time.unscaledTime) =====
        internal static float AnimSweep(float t)
        {
            // Returns a 0..1 fraction that restarts every SweepSec seconds. At t equal to one and
            // a half periods it returns 0.5.
            return Mathf.Repeat(t, SweepSec) / SweepSec;
        }
        internal static float AnimBreathAlpha(float t)
        {
            // sin(t·π) repeats every 2 s, so alpha swings between 0.11 and 0.27 and starts at 0.19
            // when t is 0.
            return 0.11f + 0.16f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 2f)); // tętno co ~2 s
        }
        internal static float AnimSpark(float t, int k)
        {
            // Each index k is shifted by a sixth of SparkSec, so k = 0..5 gives six evenly
            // staggered 0..1 phases.
            return Mathf.Repeat(t + k * (SparkSec / 6f), SparkSec) / SparkSec;
        }
        internal static float AnimOrbitAngle(float t, int k)
        {
            // Angle in radians, one full turn per OrbitSec. Each k adds 2π/3, so k = 0, 1, 2 sit
            // 120° apart.
            return t * Mathf.PI * 2f / OrbitSec + k * Mathf.PI * 2f / 3f;
        }
        internal static float AnimGlyphAlpha(float t, int k)
        {
            // Alpha ranges from 0.16 to 0.40 with a 2 s period. Each glyph k is offset by k
            // radians so they do not pulse together.
            return 0.28f + 0.12f * Mathf.Sin(t * Mathf.PI + k); // symbole oddychają lekko
        }
        // ===== pełny rozbłysk, potem stygnie =====
        internal static float AnimFullPulse(float since)
        {
            // Outside the first second, negative values included, the pulse is 0. Inside it falls
            // linearly: since 0.25 gives 0.75.
            if (since < 0f || since > 1f)
            {
                return 0f;
            }
            return 1f - since / 1f;
        }

        // ===== przemiana =====
        internal static bool CanPay(float eitr)
        {
            // Inclusive: eitr exactly equal to TransCost is enough.
            return eitr >= TransCost;
        }

        internal static bool TransTargetOk(bool enchanted, int rune)
        {
            // Only rune ids 0..23 are accepted. An enchanted item needs a cost table entry for the
            // rune, and an amulet needs a passive for it.
            if (rune < 0 || rune >= 24)
            {
                return false;
            }
            return enchanted
                ? MagiaEnchant.CostFor(rune) != null
                : MagiaAmuletPassive.Has((MagiaRuneId)(byte)rune);
        }

        internal static bool CanTransform(ItemDrop.ItemData it, int rune)
        {
            // Transformable means chargeable, not equipped, a target rune valid for its type,
            // different from the current rune, and not an empty effect for the item's scope. The
            // amulet check is negated to form the enchanted flag.
            return it != null
                && MagiaChargeable.Is(it) && !it.m_equipped
                && TransTargetOk(!MagiaAmulet.IsAmulet(it), rune)
                && rune != MagiaChargeable.RuneOf(it)
                && !MagiaEnchantFxRules.Empty(rune, MagiaEnchantLevels.ScopeOf(it));
        }

        internal static bool ApplyRune(ItemDrop.ItemData it, int rune)
        {
            if (!CanTransform(it, rune))
            {
                return false;
            }
            // Creates the custom-data dictionary when the item has none, so the writes below
            // cannot fail on null.
            if (it.m_customData == null)
            {
                it.m_customData = new Dictionary<string, string>();
            }
            // The spent level is captured before the rune key changes, because OnRuneChanged needs
            // the earlier value to work out a refund.
            int spentBefore = MagiaEnchantLevels.HasFxKey(it) ? MagiaEnchantLevels.SpentOf(it) : 0;
            // The invariant culture keeps the stored id a plain digit string whatever the player's
            // locale.
            string r = rune.ToString(CultureInfo.InvariantCulture);
            if (MagiaAmulet.IsAmulet(it))
            {
                it.m_customData["mr_amulet_runa"] = r;
                // After an amulet's rune changes, its worn flag is switched off.
                MagiaAmuletWear.SetOn(it, false);
            }
            else
            {
                it.m_customData["MR_Ench_Rune"] = r;
            }
            // OnRuneChanged returns the amount to refund. Only a positive amount is given to the
            // local player.
            int returned = MagiaEnchantLevels.OnRuneChanged(it, spentBefore);
            if (returned > 0)
            {
                MagiaEnchantLevels.GiveEssence(Player.m_localPlayer, returned); // Esencja Run zwrócona za stratę Mocy
            }
            return true;
        }

        internal static bool Transform(Inventory inv, ItemDrop.ItemData it, int rune)
        {
            // Membership is checked before ApplyRune, so items outside this inventory are never
            // changed.
            return inv != null && it != null && inv.ContainsItem(it) && ApplyRune(it, rune);
        }

        internal static List<ItemDrop.ItemData> LooseFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            if (items != null)
            {
                foreach (ItemDrop.ItemData it in items)
                {
                    // Keeps only unequipped amulets with a rune set, in input order. A null source
                    // gives an empty list.
                    if (MagiaAmulet.IsAmulet(it) && !it.m_equipped && MagiaAmulet.RuneOf(it) >= 0)
                    {
                        list.Add(it);
                    }
                }
            }
            return list;
        }

        internal static List<ItemDrop.ItemData> ChargeableFrom(IEnumerable<ItemDrop.ItemData> items)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            if (items != null)
            {
                foreach (ItemDrop.ItemData it in items)
                {
                    // Skips nulls and equipped items. Amulets with a rune and any enchanted item
                    // are listed.
                    if (it == null || it.m_equipped)
                    {
                        continue;
                    }
                    if ((MagiaAmulet.IsAmulet(it) && MagiaAmulet.RuneOf(it) >= 0) || MagiaEnchant.Has(it))
                    {
                        list.Add(it);
                    }
                }
            }
            return list;
        }

        internal static Texture2D KragTex()
        {
            // s_kragTried is set before the attempt, so a failed or throwing load is not repeated
            // every frame. After that the method keeps returning null.
            if (s_kragTex == null && !s_kragTried)
            {
                s_kragTried = true;
                try
                {
                    s_kragTex = MagiaPillar.LoadTexture("MagiaRuniczna.krag-tlo.jpg", false);
                }
                catch (Exception e)
                {
                    MagiaLog.Site("MagiaRuneStationPanel.KragTex", e);
                }
                if (MagiaRunicznaPlugin.Log != null)
                {
                    MagiaRunicznaPlugin.Log.LogInfo("Krąg (0.40.608): tło panelu " + (s_kragTex != null
                        ? s_kragTex.width + "×" + s_kragTex.height : "nie wczytane – dawny układ"));
                }
            }
            return s_kragTex;
        }

        static Rect R(float[] a)
        {
            // Expects at least four values in x, y, width, height order.
            return new Rect(a[0], a[1], a[2], a[3]);
        }

        Vector2 RingPos(int i, Vector2 c, float r)
        {
            // While the texture layout is drawing, rune slots come from its rules. Otherwise they
            // lie on the plain circle.
            return _texOn
                ? new Vector2(MagiaKragTexRules.RuneX(c.x, r, i), MagiaKragTexRules.RuneY(c.y, r, i))
                : RuneOnCircle(i, c, r);
        }

        /// <summary>
        /// Builds enchant geometry from _texGeo, which DrawGuiTex stores, so it must run after that
        /// draw has computed the geometry. The missing-materials rect sits 10·sc above the block
        /// bottom, is indented SecGap·sc and is 36·sc narrower. Head and the three orb rects are
        /// zero-size anchors, and it assumes Orb and OrbText hold three entries.
        /// </summary>
        EnchGeo TexEnchGeo(float sc)
        {
            MagiaKragTexRules.Geo g = _texGeo;
            EnchGeo e = new EnchGeo();
            e.C = new Vector2(g.Cx, g.Cy);
            e.Ring = g.Ring;
            e.Cell = g.Cell;
            e.Medal = g.Medal;
            e.Block = R(g.Desc);
            e.Btn1 = R(g.Btn1);
            e.Btn2 = R(g.Btn2);
            float actH = EnchActH * sc;
            e.Missing = new Rect(e.Block.x + SecGap * sc, e.Block.yMax - 10f * sc - actH, e.Block.width - 36f * sc, actH);
            e.Head = new Rect(e.Block.x, e.Block.y, 0f, 0f);
            e.OrbAxis = e.Block.center.x;
            for (int i = 0; i < 3; i++)
            {
                e.Orb[i] = new Rect(e.OrbAxis, e.Block.y, 0f, 0f);
                e.OrbText[i] = e.Orb[i];
            }
            return e;
        }

        bool DrawGuiTex()
        {
            // Returning false tells the caller nothing was drawn, so another layout can be used.
            Texture2D tex = KragTex();
            if (tex == null)
            {
                return false;
            }
            // The scale is refitted every frame from the screen size and the previous scale.
            _sc = MagiaKragTexRules.Fit(Screen.width, Screen.height, _sc);
            float s = _sc;
            MagiaKragTexRules.Geo g = MagiaKragTexRules.Compute(Screen.width, Screen.height, s);
            _texGeo = g;
            // _texOn stays true only inside the try. The finally block clears it on every return
            // and on exceptions.
            _texOn = true;
            TexDraws++;
            try
            {
                Player p = Player.m_localPlayer;
                GUI.DrawTexture(R(g.Panel), tex, ScaleMode.StretchToFill);
                // A click on the row's close button closes the panel and ends the draw.
                if (DrawTexRow(R(g.Row), s, p))
                {
                    Close();
                    return true;
                }
                // Podpis pod kręgiem.
                if (!string.IsNullOrEmpty(s_hint) && Time.unscaledTime < s_hintUntil)
                {
                    // The hint style is built once and cached. The hint shows only until
                    // s_hintUntil on the unscaled clock.
                    Rect hr = R(g.Hint);
                    GamePanelSkin.Dark(hr, s);
                    GamePanelSkin.Label(hr, s_hint, _mutedCenterHint ??
                        (_mutedCenterHint = new GUIStyle(_body) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip }));
                }
                DrawLeft(R(g.Left));
                DrawSideTex(g, s, p);
                Vector2 c = new Vector2(g.Cx, g.Cy);
                // The enchant tab draws its area in the centre rect and skips the ring. Without a
                // player, nothing is drawn there.
                if (_tab == 3)
                {
                    if (p != null)
                    {
                        DrawEnchRight(R(g.Centre), p);
                    }
                    return true;
                }
                // The description array is passed as left, width, top and bottom, with bottom =
                // Desc[1] + Desc[3].
                DrawRight(c, g.Ring, g.Cell, g.Desc[0], g.Desc[2], g.Desc[1], g.Desc[1] + g.Desc[3]);
                if (_tab == 2)
                {
                    // The transform tab adds its strip over the description rect after the ring.
                    DrawTransStrip(R(g.Desc), p);
                }
                return true;
            }
            finally
            {
                _texOn = false;
            }
        }

        /// <summary>
        /// Lays the row out left to right: the title sized to its text, then the tabs, then a
        /// 300·sc charge box, then the close button at the right edge. Returns whether close was
        /// clicked.
        /// </summary>
        bool DrawTexRow(Rect row, float sc, Player p)
        {
            if (_texTitle == null)
            {
                _texTitle = new GUIStyle(_section) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
            }
            GamePanelSkin.Apply(_texTitle, ChargeHintH * sc, GamePanelSkin.Head, false, true);
            float padH = 10f * sc;
            float gap = 8f * sc;
            float titleW = _texTitle.CalcSize(new GUIContent(MagiaLang.Tr("Krąg runiczny"))).x + 2f * padH;
            Rect titleR = new Rect(row.x, row.y, titleW, row.height);
            GamePanelSkin.Dark(titleR, sc);
            GamePanelSkin.Label(titleR, "Krąg runiczny", _texTitle);

            float closeW = _btnText.CalcSize(new GUIContent(MagiaLang.Tr(CloseLabel))).x + 2f * padH;
            Rect closeR = new Rect(row.xMax - closeW, row.y, closeW, row.height);
            float chargeW = 300f * sc;
            Rect chargeR = new Rect(closeR.x - gap - chargeW, row.y, chargeW, row.height);

            float tabsX = titleR.xMax + gap;
            float tabsRight = chargeR.x - gap;
            // Each tab is as wide as an equal share of the free width, capped at EnchBlockH·sc.
            // Example: with 400 free, gap 8 and four tabs, the share is (400 − 24) / 4 = 94.
            float tbw = Mathf.Min(EnchBlockH * sc, (tabsRight - tabsX - gap * (Tabs.Length - 1)) / Tabs.Length);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Tab clicks are ignored while a craft is running (_craftStart ≥ 0).
                if (GamePanelSkin.Button(new Rect(tabsX + i * (tbw + gap), row.y, tbw, row.height), Tabs[i], _btnText, sc, i == _tab)
                    && _craftStart < 0f)
                {
                    _tab = i;
                }
            }

            if (p != null)
            {
                GamePanelSkin.Dark(chargeR, sc);
                Rect cr = new Rect(chargeR.x + padH, chargeR.y + 2f * sc, chargeR.width - 2f * padH, 22f * sc);
                float ratio;
                string text;
                // In flow mode, free flow is clamped to 0..gross, so the bar ratio stays within
                // 0..1. In either mode the ratio is 0 when gross or cap is 0.
                if (MagiaEnergyLabels.StationY)
                {
                    float g2 = MagiaEnergyLabels.GrossYps;
                    float fr = Mathf.Clamp(MagiaEnergyLabels.FreeYps, 0f, Mathf.Max(0f, g2));
                    text = "Wolny przepływ: " + fr.ToString("0.#") + " / " + g2.ToString("0.#") + " Y/s";
                    ratio = g2 > 0f ? fr / g2 : 0f;
                }
                else
                {
                    text = "Twój eitr: " + Mathf.FloorToInt(MagiaEnergy.Peek(p))
                        + " / " + Mathf.FloorToInt(MagiaEnergy.Cap(p));
                    ratio = MagiaEnergy.Cap(p) > 0f ? MagiaEnergy.Peek(p) / MagiaEnergy.Cap(p) : 0f;
                }
                EnsureEnchTextStyles();
                FitLabel(cr, text, _ed16, MagiaTextFitRules.SmallSizes);
                MagiaUiSkin.Bar(new Rect(chargeR.x + padH, chargeR.yMax - 9f * sc, chargeR.width - 2f * padH, 5f * sc), ratio, sc);
            }

            return GamePanelSkin.Button(closeR, CloseLabel, _btnText, sc, false);
        }

        static Rect Inner(float[] a, float sc)
        {
            // Insets a box by 10·sc on every side. Example: width 200 at scale 1 becomes 180.
            float p = 10f * sc;
            return new Rect(a[0] + p, a[1] + p, a[2] - 2f * p, a[3] - 2f * p);
        }

        void BoxTitle(Rect r, ref float y, string title, float sc)
        {
            // The title is EnchRowH·sc tall, but the cursor moves by TabH·sc.
            GamePanelSkin.Label(new Rect(r.x, y, r.width, EnchRowH * sc), title, _section);
            y += TabH * sc;
        }

        /// <summary>
        /// Empty lines are skipped. Each line's height is measured at the box width, at least
        /// 22·sc, and cut to the space left. Drawing stops once less than SecGap·sc remains. Lines
        /// are spaced 4·sc apart.
        /// </summary>
        void BoxLines(Rect r, ref float y, IEnumerable<string> lines, float sc)
        {
            EnsureEnchTextStyles(); // _ed16 może zostać użyte przed pierwszym rysunkiem panelu
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                float need = _ed16.CalcHeight(
                    new GUIContent(MagiaLang.Tr(line)), r.width);
                float lineH = Mathf.Min(Mathf.Max(22f * sc, need),
                    Mathf.Max(0f, r.yMax - y));
                if (lineH < SecGap * sc)
                {
                    return; // w boksie nie ma już miejsca na kolejny wiersz
                }
                FitLabel(new Rect(r.x, y, r.width, lineH), line, _ed16, MagiaTextFitRules.SmallSizes);
                y += lineH + 4f * sc;
            }
        }

        // Kolumna boczna na tle kręgu: trzy boksy (góra, środek, dół).
        void DrawSideTex(MagiaKragTexRules.Geo t, float sc, Player p)
        {
            // Nothing is drawn until a target, a player and the label style all exist.
            if (Target == null || p == null || _lblName == null)
            {
                return;
            }
            Rect top = Inner(t.Top, sc);
            Rect mid = Inner(t.Mid, sc);
            Rect bot = Inner(t.Bot, sc);
            // The ward variant of the enchant tab replaces all three boxes.
            if (_tab == 3 && _enchWard)
            {
                SideWardTex(top, mid, bot, sc);
                return;
            }
            float y;
            if (_tab == 3)
            {
                bool has = EnchItemValid(p);
                y = top.y;
                if (has)
                {
                    // The name text resets to the item's label only when the selection changes, so
                    // edits survive while the same item stays selected.
                    if (_enchNameFor != _enchItem)
                    {
                        _enchNameFor = _enchItem;
                        _enchName = MagiaChargeable.Label(_enchItem);
                    }
                    // Names are capped at 40 characters for amulets and 60 for other items.
                    NameFieldTex(top, "Nazwa", "MagiaEnchName", ref _enchName,
                        MagiaChargeable.VanillaName(_enchItem), MagiaAmulet.IsAmulet(_enchItem) ? 40 : 60, sc);
                }
                else
                {
                    BoxTitle(top, ref y, "Nazwa", sc);
                    BoxLines(top, ref y, new[] { "wybierz przedmiot po lewej" }, sc);
                }
                y = mid.y;
                BoxTitle(mid, ref y, "Materiały", sc);
                // req is null when no rune is chosen or the rune has no cost entry. The prompt
                // then depends on whether an item is selected.
                List<KeyValuePair<string, int>> req = _enchRune >= 0 ? MagiaEnchant.CostFor(_enchRune) : null;
                if (req == null)
                {
                    BoxLines(mid, ref y, new[] { has ? "wybierz runę na kręgu" : "wybierz przedmiot po lewej" }, sc);
                }
                else
                {
                    // The last argument is 0.42 when there are more than three materials,
                    // otherwise 0.55.
                    SideMaterials(mid.x, ref y, mid.width, sc, p, req, req.Count > 3 ? 0.42f : 0.55f);
                }
                y = bot.y;
                SideRuneProps(bot.x, ref y, bot.width, sc, p);
                return;
            }
            if (_tab == 2)
            {
                bool valid = TransItemValid(p);
                if (valid && _transNameFor != _transItem)
                {
                    _transNameFor = _transItem;
                    _transName = MagiaChargeable.Label(_transItem);
                }
                y = top.y;
                if (valid)
                {
                    // Amulets pass no vanilla name, so the field shows only the generic rename
                    // hint.
                    NameFieldTex(top, "Nazwa po przemianie", "MagiaTransName", ref _transName,
                        MagiaAmulet.IsAmulet(_transItem) ? null : MagiaChargeable.VanillaName(_transItem), 40, sc);
                }
                else
                {
                    BoxTitle(top, ref y, "Nazwa po przemianie", sc);
                    BoxLines(top, ref y, new[] { "wybierz amulet lub przedmiot po lewej" }, sc);
                }
                y = mid.y;
                BoxTitle(mid, ref y, "Przemiana", sc);
                // The cost wording follows MagiaCastFlow.TransOn: player eitr when off, player
                // flow when on.
                BoxLines(mid, ref y, new[]
                {
                    !MagiaCastFlow.TransOn ? "Koszt: " + Mathf.RoundToInt(TransCost) + " eitru (płacisz Ty)"
                        : "Koszt: " + Mathf.RoundToInt(TransCost) + " Y z Twojego przepływu",
                    "Po lewej przedmiot, na kręgu nowa runa"
                }, sc);
                y = bot.y;
                BoxTitle(bot, ref y, "Właściwości runy", sc);
                // With no valid item the current-rune line is empty, so BoxLines skips it.
                BoxLines(bot, ref y, _transRune < 0 ? new[] { "wybierz runę na kręgu" }
                    : new[] { "Nowa runa: " + MagiaAmulet.RuneName(_transRune),
                              !valid ? "" : "Obecna runa: " + (MagiaChargeable.RuneOf(_transItem) >= 0
                                  ? MagiaAmulet.RuneName(MagiaChargeable.RuneOf(_transItem)) : "brak") }, sc);
                return;
            }
            // The charging tab shows fixed information only: rates, then capacities per kind.
            if (_tab == 1)
            {
                y = top.y;
                BoxTitle(top, ref y, "Nasycanie", sc);
                BoxLines(top, ref y, new[]
                {
                    MagiaEnergyLabels.StationY ? "Z Twojego przepływu: +" + Mathf.RoundToInt(30f) + " Y/s"
                        : "Z Twojego eitru: +" + Mathf.RoundToInt(30f) + "/s",
                    "Z Gebo Dawcy: +" + 3f.ToString("0") + "/s"
                }, sc);
                y = mid.y;
                BoxTitle(mid, ref y, "Pojemność", sc);
                BoxLines(mid, ref y, new[]
                {
                    "Amulet: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(0)) + " " + StationUnit,
                    "Wisior z brązu: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(1)) + " " + StationUnit,
                    MagiaAmulet.KindName(3) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(3)) + " " + StationUnit
                }, sc);
                y = bot.y;
                BoxTitle(bot, ref y, "Pierścienie i zaklęte przedmioty", sc);
                BoxLines(bot, ref y, new[]
                {
                    MagiaAmulet.KindName(4) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(4)) + " " + StationUnit,
                    MagiaAmulet.KindName(5) + ": " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(5)) + " " + StationUnit,
                    "Zaklęty przedmiot: " + Mathf.FloorToInt(EnchMissMin) + " " + StationUnit
                }, sc);
                return;
            }
            // The crafting tab. CraftBlockNow returns the block reason, or null, and the material
            // list.
            string fail = CraftBlockNow(p, out List<KeyValuePair<string, int>> req2);
            y = top.y;
            if (_craftMode == 0)
            {
                BoxTitle(top, ref y, "Nazwa", sc);
                Rect nf = new Rect(top.x, y, top.width, EnchActH * sc);
                MagiaUiSkin.Slice(nf, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom,
                    MagiaUiSkin.Edge, 10), 10f * sc, 12);
                GUI.SetNextControlName("MagiaAmuletName");
                // The name is cleaned on every frame it is edited and capped at 40 characters.
                _nameField = MagiaAmulet.CleanName(GUI.TextField(nf, _nameField ?? "", 40, _field));
                MagiaTextEntry.Mark("MagiaAmuletName");
            }
            else
            {
                BoxTitle(top, ref y, _craftMode == 1 ? "Runiczne Serce" : WardTargetName, sc);
            }
            y = mid.y;
            BoxTitle(mid, ref y, "Materiały", sc);
            if (req2 != null)
            {
                SideMaterials(mid.x, ref y, mid.width, sc, p, req2, req2.Count > 3 ? 0.42f : 0.55f);
            }
            y = bot.y;
            BoxTitle(bot, ref y, _craftMode == 0 ? "Po stworzeniu" : "Uwaga", sc);
            if (_craftMode == 0)
            {
                BoxLines(bot, ref y, new[]
                {
                    "Pojemność: " + Mathf.FloorToInt(MagiaAmulet.CapacityFor(_kind)) + " " + StationUnit,
                    "Nasycanie: +" + Mathf.RoundToInt(30f)
                        + "/s (Ty), +" + 3f.ToString("0") + "/s (Gebo)",
                    "Przemiana: " + Mathf.RoundToInt(TransCost) + " " + TransUnit
                }, sc);
            }
            else
            {
                BoxLines(bot, ref y, new[] { _craftMode == 1
                    ? "Tylko Krąg – bez stołu rzemieślnika."
                    : "Potem Zaklinanie: wyryj Moc Strażnika." }, sc);
            }
            // The craft button fills the bottom 45·sc of the lower box. Any block reason is drawn
            // above it in a red tint, and the colour is restored afterwards.
            Rect bb = new Rect(bot.x, bot.yMax - 45f * sc, bot.width, 45f * sc);
            if (fail != null)
            {
                // przyczyna blokady nad przyciskiem
                EnsureEnchTextStyles();
                Color oldC = GUI.color;
                GUI.color = new Color(1f, 0.55f, 0.5f);
                FitLabel(new Rect(bot.x, bb.y - TransCost * sc, bot.width, 44f * sc), fail,
                    _ed16, MagiaTextFitRules.SmallSizes);
                GUI.color = oldC;
            }
            // The glow and the enabled button appear only when nothing blocks and no craft is
            // running. GUI.enabled is reset to true afterwards, so later controls are not left
            // disabled.
            if (fail == null && _craftStart < 0f)
            {
                MagiaUiSkin.GlowAt(bb.center, bb.width * 0.45f, new Color(Gold.r, Gold.g, Gold.b, 0.25f));
            }
            GUI.enabled = fail == null && _craftStart < 0f;
            if (GamePanelSkin.Button(bb, "Twórz", _btnText, _sc, false))
            {
                StartCraft();
            }
            GUI.enabled = true;
        }

        // Pole nazwy w kolumnie bocznej: sama edycja; tytuł zależy od zakładki.
        // Tekst nie wchodzi pod licznik znaków.
        void NameFieldTex(Rect box, string title, string ctl, ref string val,
            string vanilla, int max, float sc)
        {
            // Draws a title, a text field with its own character counter and one or two hint
            // lines. The copied style is resynced with _field every call. Its right padding
            // reserves NameCounterW·sc so typed text stops before the counter drawn at the field's
            // right edge.
            float y = box.y;
            BoxTitle(box, ref y, title, sc);
            Rect nf = new Rect(box.x, y, box.width, EnchActH * sc);
            MagiaUiSkin.Slice(nf, MagiaUiSkin.Card(MagiaUiSkin.FieldTop, MagiaUiSkin.FieldBottom,
                MagiaUiSkin.Edge, 10), 10f * sc, 12);
            GUI.SetNextControlName(ctl);
            if (_fieldN == null)
            {
                _fieldN = new GUIStyle(_field);
            }
            _fieldN.font = _field.font;
            _fieldN.fontSize = _field.fontSize;
            _fieldN.fontStyle = _field.fontStyle;
            _fieldN.alignment = _field.alignment;
            _fieldN.clipping = TextClipping.Clip;
            _fieldN.wordWrap = false;
            _fieldN.padding = new RectOffset(_field.padding.left,
                Mathf.RoundToInt(NameCounterW * sc), _field.padding.top, _field.padding.bottom);
            string nc = GUI.TextField(nf, val ?? "", max, _fieldN);
            // Line breaks become spaces and angle brackets are removed before the value is stored
            // back.
            val = (nc ?? "").Replace("\n", " ").Replace("\r", " ").Replace("<", "").Replace(">", "");
            MagiaTextEntry.Mark(ctl);
            GamePanelSkin.Label(new Rect(nf.xMax - 70f * sc, nf.y, 62f * sc, nf.height),
                val.Length + " / " + max, _pickNum);
            y = nf.yMax + 6f * sc;
            PickLine(new Rect(box.x, y, box.width, EnchGap * sc),
                vanilla != null ? "Przedmiot gry: " + vanilla : "Nazwę możesz zmienić albo zostawić.");
            y += EnchGap * sc;
            // The second hint appears only when a vanilla name was shown and one more line fits,
            // with 0.5 of slack.
            if (vanilla != null && y + EnchGap * sc <= box.yMax + 0.5f)
            {
                PickLine(new Rect(box.x, y, box.width, EnchGap * sc), "Nazwę możesz zmienić albo zostawić.");
            }
        }

        /// <summary>
        /// Ward mode shows fixed guidance text. The lower box lists properties for the selected
        /// ward rune, or general help when none is selected.
        /// </summary>
        void SideWardTex(Rect top, Rect mid, Rect bot, float sc)
        {
            float y = top.y;
            BoxTitle(top, ref y, WardTargetName, sc);
            Color oldC = GUI.color;
            GUI.color = Gold;
            PickLine(new Rect(top.x, y, top.width, EnchGap * sc), WardTargetLine);
            GUI.color = oldC;
            y += EnchRowH * sc;
            BoxLines(top, ref y, new[] { "Wytwórz zaklęty kamień: Tworzenie (materiały) + tu runa, potem młotek." }, sc);
            y = mid.y;
            BoxTitle(mid, ref y, "Materiały", sc);
            BoxLines(mid, ref y, new[] { "W Tworzeniu: FineWood 10, GreydwarfEye 5, SurtlingCore 1." }, sc);
            y = bot.y;
            BoxTitle(bot, ref y, "Właściwości runy", sc);
            BoxLines(bot, ref y, WardProps(_wardRune >= 0 ? MagiaWardGunRules.Find(_wardRune) : null), sc);
        }
        /// <summary>
        /// A null gun returns the general help lines. Combat guns list cost, cooldown and range
        /// truncated to whole numbers. Support guns show upkeep with a comma decimal: 0.25 becomes
        /// "0,25". Rune 4 gets healing-only wording.
        /// </summary>
        internal static string[] WardProps(MagiaWardGunRules.Gun g)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            string Zapas = "Zapas: do " + 300 + " Y (ładuj przytrzymanym E)";
            if (g == null)
            {
                return new[]
                {
                    "Wybierz jedną z 12 podświetlonych run.",
                    "Runy Mocy Strażnika – bojowe: Kenaz, Isaz, Thurisaz, Sowilo, Hagalaz, Laguz,"
                        + " Tiwaz, Naudiz, Uruz; wsparcie (15 m): Eihwaz, Berkano, Algiz, Wunjo, Dagaz",
                    Zapas
                };
            }
            if (!g.Support)
            {
                return new[]
                {
                    "Rodzaj: bojowa – strzela do wrogich potworów",
                    "Koszt: " + ((int)g.Cost).ToString(c) + " Y za strzał",
                    "Odnowienie: " + ((int)g.Cooldown).ToString(c) + " s",
                    "Zasięg: " + ((int)g.Range).ToString(c) + " m (najwyżej promień kamienia)",
                    Zapas,
                    "Uwaga: 1 runa na kamień, najwyżej 2 kamienie z Mocą na gracza. "
                        + "Rozbiórka oddaje kamień z runą."
                };
            }
            return new[]
            {
                "Rodzaj: wsparcie – pomaga graczom w " + 15.ToString(c) + " m",
                "Koszt: " + g.Upkeep.ToString("0.0#", c).Replace('.', ',')
                    + (g.Rune == 4 ? " Y/s tylko podczas leczenia" : " Y/s na gracza w zasięgu"),
                Zapas,
                "Uwaga: 1 runa na kamień, najwyżej 2 kamienie z Mocą na gracza. "
                    + "Rozbiórka oddaje kamień z runą."
            };
        }
    }
}
