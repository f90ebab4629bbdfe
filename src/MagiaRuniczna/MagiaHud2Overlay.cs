/*
 * Draws an IMGUI overlay, on repaint events only, that redraws parts of the game HUD at positions
 * taken from a layout value: the gp icon with its cooldown or name text, the food circles with
 * timers, and the quick-slot icons with key and stack-count labels. Draw is the single entry
 * point. It raises GUI depth, forces a white tint, runs the gp, food and quick-slot passes in that
 * order, and then restores both values. Styles, the food fill texture, the reflection fields and
 * the config entry are built lazily and kept in static fields. Static flags and last-line caches
 * keep the diagnostic log lines from repeating every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    internal static class MagiaHud2Overlay
    {
        /// <summary>
        /// Shared label styles built together by EnsureStyles. Each caller sets fontSize just
        /// before drawing, and OutlineLabel changes the text color, so neither value carries any
        /// meaning between calls.
        /// </summary>
        private static GUIStyle s_lbl;
        private static GUIStyle s_count;
        private static GUIStyle s_time;

        /// <summary>
        /// Binds the config entry on the first read only. If the plugin instance or its config is
        /// null, or Bind throws, the entry stays null and every later read returns the default of 3
        /// without trying again.
        /// </summary>
        internal static float CountDown940
        {
            get
            {
                if (!s_countDown940Tried)
                {
                    // The flag is set before the attempt, so an exception is logged once instead
                    // of on every repaint.
                    s_countDown940Tried = true;
                    try
                    {
                        ConfigFile cfg = MagiaRunicznaPlugin.Instance != null ? MagiaRunicznaPlugin.Instance.Config : null;
                        if (cfg != null)
                        {
                            // The default is 3 and the accepted range is -6 to 10. The value is
                            // passed on to CountLabelRect as the downward offset of the count
                            // text.
                            s_countDown940 = cfg.Bind("HUD", "SzybkiPasekLiczbaNizejV1", 3f,
                                new ConfigDescription(
                                    "0.40.940: o ile pikseli (przy 1920 px szerokości) niżej rysować liczby na szybkim pasku (Alt+Q/E/R/Z), bliżej dolnej krawędzi pola jak w pasku gry. Ujemne = wyżej. Cyfry nigdy nie wchodzą na ramę pola.",
                                    new AcceptableValueRange<float>(-6f, 10f)));
                        }
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("Hud2.CountDown940", ex);
                    }
                }
                // This fallback matches the bound default, so the count position is the same
                // whether or not binding succeeded.
                if (s_countDown940 == null)
                    return 3f;
                return MagiaHud940Rules.Clamp(s_countDown940.Value);
            }
        }

        /// <summary>
        /// IMGUI calls OnGUI code for several event types per frame. Drawing only on Repaint keeps
        /// each element from being drawn more than once per frame. Any exception is logged and the
        /// rest of the frame's overlay is skipped.
        /// </summary>
        internal static void Draw(MagiaHudLayoutRules.Layout L)
        {
            try
            {
                if (Event.current == null || Event.current.type != EventType.Repaint)
                    return;
                EnsureStyles();
                Hud hud = Hud.instance;
                // The previous depth and color are saved so that IMGUI code drawn after this
                // overlay is unaffected. The passes share GUI state and run in order, so quick
                // slots are drawn over food circles wherever the two overlap.
                int oldD = GUI.depth;
                GUI.depth = -870; // nad ramami (−860)
                Color oldC = GUI.color;
                GUI.color = Color.white;
                DrawGp(hud, L);
                DrawFood(hud, L);
                DrawQs(L);
                GUI.color = oldC;
                GUI.depth = oldD;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Draw", ex); }
        }

        /// <summary>
        /// The null check on s_lbl guards all three styles, because they are created together. The
        /// font comes from the current skin's label style and may be null. No wrapping and overflow
        /// clipping let text extend past its rect, which the outline offsets and the wider key and
        /// gp rects depend on.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_lbl != null) return;
            Font f = null;
            try { if (GUI.skin != null && GUI.skin.label != null) f = GUI.skin.label.font; } catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Font", ex); }
            s_lbl = new GUIStyle { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold,
                wordWrap = false, clipping = TextClipping.Overflow, font = f };
            s_count = new GUIStyle { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold,
                wordWrap = false, clipping = TextClipping.Overflow, font = f,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            s_time = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                wordWrap = false, clipping = TextClipping.Overflow, font = f };
        }

        /// <summary>
        /// Returns early without an icon. Before drawing, it also sets the HUD's own name and
        /// cooldown text colors to white, which changes the game UI object itself and not only this
        /// overlay.
        /// </summary>
        private static void DrawGp(Hud hud, MagiaHudLayoutRules.Layout L)
        {
            if (hud == null || hud.m_gpIcon == null) return;
            try
            {
                if (hud.m_gpName != null) hud.m_gpName.color = Color.white;
                if (hud.m_gpCooldown != null) hud.m_gpCooldown.color = Color.white;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.GpWhite", ex); }
            UnityEngine.UI.Image img = hud.m_gpIcon;
            Sprite sp = img.sprite;
            // A disabled image or one with no sprite draws nothing, including no label.
            if (sp == null || !img.enabled) return;
            // The icon is a square 72% of the box width, centred on CX/CY. For example, W=80 gives
            // a 57.6 px side that starts 28.8 px left of and above the centre.
            float iw = L.Gp.W * 0.72f;
            Rect ir = new Rect(L.Gp.CX - iw * 0.5f, L.Gp.CY - iw * 0.5f, iw, iw);
            // An image whose alpha is at or below 0.01 is drawn in white instead, so an icon faded
            // out through its color alpha still shows.
            DrawSprite(ir, sp, img.color.a > 0.01f ? img.color : Color.white);
            string nm = null;
            try
            {
                // Cooldown text takes priority over the name, so the label shows the cooldown
                // while it is non-empty.
                if (hud.m_gpCooldown != null && !string.IsNullOrEmpty(hud.m_gpCooldown.text))
                    nm = hud.m_gpCooldown.text;
                else if (hud.m_gpName != null && !string.IsNullOrEmpty(hud.m_gpName.text))
                    nm = hud.m_gpName.text;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.GpTxt", ex); }
            if (!string.IsNullOrEmpty(nm))
            {
                // The font box is 22% of the box height and the font 70% of that. For example,
                // H=80 gives fs=17.6 and font size 12. The rect is 10% wider than the box and
                // starts 0.2·fs above its bottom edge.
                float fs = Mathf.Max(1f, L.Gp.H * 0.22f);
                Rect lr = new Rect(L.Gp.X - L.Gp.W * 0.05f, L.Gp.Bottom - fs * 0.2f, L.Gp.W * 1.1f, fs);
                s_lbl.fontSize = Mathf.Max(1, Mathf.RoundToInt(fs * 0.7f));
                OutlineLabel(lr, nm, s_lbl, Color.white);
            }
            LogOnce("gp", img, sp, ir);
        }

        /// <summary>
        /// Cached disc texture. It is created once, then shared by every food circle and empty
        /// placeholder.
        /// </summary>
        private static Texture2D s_foodFill;

        /// <summary>
        /// Builds a 64×64 dark gray disc with a one-pixel soft edge. Alpha is 184 (0.72·255) times
        /// clamp01(31 - d + 0.5), where d is the distance from the centre. A pixel at d=30 gets
        /// 184, at d=31.25 it gets 46, and from d=31.5 outward it gets 0. The 31.5 centre puts the
        /// disc evenly across pixel centres 0 to 63.
        /// </summary>
        private static Texture2D FoodFillTex()
        {
            if (s_foodFill != null) return s_foodFill;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MR_foodFill703"
            };
            s_foodFill = t;
            float cx = 31.5f, cy = 31.5f, r = 31.5f, rIn = r - 0.5f;
            Color32[] px = new Color32[64 * 64];
            byte a0 = (byte)Mathf.Clamp(Mathf.RoundToInt(0.72f * 255f), 0, 255);
            byte grayByte = (byte)Mathf.Clamp(Mathf.RoundToInt(0.06f * 255f), 0, 255);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(rIn - d + 0.5f);
                    px[y * 64 + x] = new Color32(grayByte, grayByte, grayByte, (byte)(a0 * a));
                }
            s_foodFill.SetPixels32(px);
            // Apply with makeNoLongerReadable drops the CPU copy of the pixels, so the texture
            // cannot be rewritten afterwards. It is only ever filled once, here.
            s_foodFill.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return s_foodFill;
        }

        /// <summary>
        /// The disc is stretched to the food rect with a white tint, so the current GUI.color does
        /// not darken it. The previous color is restored after drawing.
        /// </summary>
        private static void DrawFoodFill(MagiaHudLayoutRules.RectF foodRect)
        {
            Color prev = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(foodRect.X, foodRect.Y, foodRect.W, foodRect.H),
                FoodFillTex(), ScaleMode.StretchToFill, alphaBlend: true);
            GUI.color = prev;
        }

        /// <summary>
        /// Counts active foods first, because SlotCount needs that number before any circle is
        /// drawn. The second pass then draws active foods in list order. The slot index counts only
        /// drawn foods, so inactive or null entries leave no gaps.
        /// </summary>
        private static void DrawFood(Hud hud, MagiaHudLayoutRules.Layout L)
        {
            if (hud == null) return;
            Player p = Player.m_localPlayer;
            List<Player.Food> foods = null;
            try { if (p != null) foods = p.GetFoods(); }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Foods", ex); }
            // The HUD circle count for the maximum food cap. It is read again below as
            // emptyExpected for the placeholder pass.
            int capMax = MagiaFoodCapRules.HudFoodCircles(MagiaFoodCap.Max);

            int activeFoodCount = 0;
            if (foods != null)
                for (int fi = 0; fi < foods.Count; fi++)
                {
                    Player.Food f = foods[fi];
                    if (f == null || !MagiaHudFoodDisplayRules.IsActive(f.m_time)) continue;
                    activeFoodCount++;
                }
            int slotCount = MagiaHudFoodDisplayRules.SlotCount(activeFoodCount, capMax);

            StringBuilder logSb = new StringBuilder(96);
            logSb.Append("[692-food]");
            int drawn = 0;
            if (foods != null)
                for (int fi = 0; fi < foods.Count && drawn < slotCount; fi++)
                {
                    Player.Food f = foods[fi];
                    if (f == null || !MagiaHudFoodDisplayRules.IsActive(f.m_time)) continue;
                    MagiaHudLayoutRules.RectF foodRect = MagiaHudLayoutRules.FoodAt(L, drawn);

                    // The disc goes down first, so the icon and timer are drawn on top of it.
                    DrawFoodFill(foodRect);

                    // A rescue food draws its glyph sprite or, failing that, its glyph texture,
                    // and logs a fixed name. Other foods use the item icon.
                    bool rescuePotion = MagiaBeltBerkanoRescue.IsRescueFood(f);
                    string foodNameForLog = "-";
                    Sprite icon = null;
                    try
                    {
                        if (rescuePotion)
                            foodNameForLog = "Ratunek Berkano";
                        else if (f.m_item != null)
                        {
                            icon = f.m_item.GetIcon();
                            foodNameForLog = f.m_item.m_shared != null ? f.m_item.m_shared.m_name : "?";
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.FoodIcon", ex); }

                    // The icon is inset 12% of the width on each side. For example, W=64 gives a
                    // 7.68 px pad and a 48.64 px icon.
                    float pad = foodRect.W * 0.12f;
                    Rect ir = new Rect(foodRect.X + pad, foodRect.Y + pad,
                                       foodRect.W - pad * 2, foodRect.H - pad * 2);
                    if (rescuePotion)
                    {
                        Sprite glyphSp = MagiaBeltBerkanoRescue.GlyphSprite();
                        if (glyphSp != null)
                            DrawSprite(ir, glyphSp, Color.white);
                        else
                        {
                            Texture2D glyphTex = MagiaBeltBerkanoRescue.GlyphTexture();
                            if (glyphTex != null)
                            {
                                // GUI.color is left white here. Draw restores the saved color when
                                // all passes finish.
                                GUI.color = Color.white;
                                GUI.DrawTexture(ir, glyphTex, ScaleMode.ScaleToFit, alphaBlend: true);
                            }
                        }
                    }
                    else if (icon != null)
                        DrawSprite(ir, icon, Color.white);

                    string time = MagiaHudFoodDisplayRules.FormatTimer(f.m_time);
                    if (!string.IsNullOrEmpty(time))
                    {
                        // The timer sits in the lower part of the circle. Its rect starts at 62%
                        // of the height and is 36% tall, so it ends at 98%. The font is 70% of
                        // that height.
                        float tfs = foodRect.H * 0.36f;
                        Rect tr = new Rect(foodRect.X, foodRect.Y + foodRect.H * 0.62f, foodRect.W, tfs);
                        s_time.fontSize = Mathf.Max(1, Mathf.RoundToInt(tfs * 0.7f));
                        OutlineLabel(tr, time, s_time, Color.white);
                    }
                    // The log line holds slot indices and names but not timers, so the countdown
                    // alone does not trigger a new log line.
                    logSb.Append(' ').Append(drawn).Append('=').Append(foodNameForLog);
                    drawn++;
                }

            // Empty discs are drawn for indices from drawn up to slotCount, but never beyond index
            // 3. The second loop continues from the larger of drawn and slotCount up to the cap's
            // circle count. For example, drawn=1, slotCount=3 and a circle count of 4 give discs
            // at 1 and 2, then at 3.
            for (int miss = drawn; miss < slotCount && miss < 4; miss++)
                DrawFoodFill(MagiaHudLayoutRules.FoodAt(L, miss));
            int emptyExpected = MagiaFoodCapRules.HudFoodCircles(MagiaFoodCap.Max);
            for (int miss = Math.Max(drawn, slotCount); miss < emptyExpected; miss++)
                DrawFoodFill(MagiaHudLayoutRules.FoodAt(L, miss));

            if (drawn == 0) logSb.Append(" empty");
            string line = logSb.ToString();
            // Logs only when the line differs from the last one logged, so it is written when
            // foods change rather than on every repaint.
            if (line != s_foodLog)
            {
                s_foodLog = line;
                try { MagiaRunicznaPlugin.Log?.LogInfo(line); } catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.FoodLog", ex); }
            }
        }

        /// <summary>
        /// Reused buffers that CollectSlotsPublic fills on each repaint. s_foodLog holds the last
        /// food log line, and s_qsLogged makes the quick-slot line a one-time entry.
        /// </summary>
        private static readonly List<RectTransform> s_food = new List<RectTransform>(4);
        private static readonly List<RectTransform> s_quick = new List<RectTransform>(4);
        private static string s_foodLog;
        private static bool s_qsLogged;

        /// <summary>
        /// Slots from the food bar are drawn at quick positions 0 to 3, at most four of them. Slots
        /// from the quick bar are drawn at positions 3 and up, at most three of them.
        /// </summary>
        private static void DrawQs(MagiaHudLayoutRules.Layout L)
        {
            RectTransform esFood = MagiaHudLayout.PeekEsFood();
            RectTransform esQuick = MagiaHudLayout.PeekEsQuick();
            MagiaHudLayout.CollectSlotsPublic(esFood, s_food);
            MagiaHudLayout.CollectSlotsPublic(esQuick, s_quick);
            // After the first call the builder is null, so DrawSlot skips all name and stack
            // lookups made only for the log.
            StringBuilder qsLog = s_qsLogged ? null : new StringBuilder(192);
            if (qsLog != null) qsLog.Append("[699-qs]");
            // L.Sw divided by 1920, or 1 when Sw is at most 1. For example, 2560 gives 1.333.
            float scale1920 = L.Sw > 1f ? L.Sw / 1920f : 1f;
            for (int i = 0; i < s_food.Count && i < 4; i++)
                DrawSlot(s_food[i], MagiaHudLayoutRules.QuickAt(L, i), i == 0, qsLog, i, scale1920);
            for (int i = 0; i < s_quick.Count && i < 3; i++)
                DrawSlot(s_quick[i], MagiaHudLayoutRules.QuickAt(L, 3 + i), i == 0, qsLog, 3 + i, scale1920);
            if (qsLog != null)
            {
                s_qsLogged = true;
                try { MagiaRunicznaPlugin.Log?.LogInfo(qsLog.ToString()); } catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Qs699", ex); }
            }
        }

        /// <summary>
        /// Finds the icon and texts among the slot's children, including inactive ones. It fills a
        /// missing count from the slot's item, draws the icon, and adds the key label above the box
        /// and the count label near its bottom.
        /// </summary>
        private static void DrawSlot(RectTransform slot, MagiaHudLayoutRules.RectF sq, bool log, StringBuilder qsLog, int slotIdx, float scale1920)
        {
            if (slot == null || !slot.gameObject.activeInHierarchy) return;
            const float IconShrink = 0.82f;
            float iw = sq.W * IconShrink;
            Rect ir = new Rect(sq.CX - iw * 0.5f, sq.CY - iw * 0.5f, iw, iw);
            Image icon = null; string keyTxt = null; string countTxt = null; string amountTxt = null;
            UnityEngine.UI.Image[] imgs = slot.GetComponentsInChildren<UnityEngine.UI.Image>(true);
            if (imgs != null)
                for (int i = 0; i < imgs.Length; i++)
                {
                    UnityEngine.UI.Image im = imgs[i];
                    // Images with no sprite, inactive ones and those named like bkg or selected
                    // are skipped. The first one left becomes the icon, but any later image with
                    // icon in its name replaces it.
                    if (im == null || im.sprite == null || !im.gameObject.activeInHierarchy) continue;
                    string n = im.gameObject.name ?? "";
                    if (n.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (n.IndexOf("selected", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (icon == null || n.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0) icon = im;
                }
            TMP_Text[] txts = slot.GetComponentsInChildren<TMP_Text>(true);
            if (txts != null)
                for (int i = 0; i < txts.Length; i++)
                {
                    TMP_Text t = txts[i];
                    if (t == null) continue;
                    // Inactive texts are skipped unless they contain "Alt". This check is
                    // case-sensitive, unlike the IndexOf test just below.
                    if (!t.gameObject.activeInHierarchy && !(t.text ?? "").Contains("Alt")) continue;
                    string s = t.text ?? "";
                    string gn = t.gameObject != null ? t.gameObject.name ?? "" : "";
                    // Text containing Alt, or 1 to 3 characters starting with a letter and without
                    // '+', is taken as the key. Count-shaped text comes next, then text on an
                    // object named like amount. A later text of the same kind overwrites an
                    // earlier one.
                    if (s.IndexOf("Alt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (s.Length <= 3 && s.Length > 0 && char.IsLetter(s[0]) && s.IndexOf('+') < 0))
                        keyTxt = s;
                    else if (LooksLikeCount(s))
                        countTxt = s;
                    else if (gn.IndexOf("amount", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrEmpty(s))
                        amountTxt = s;
                }
            // The item is looked up only when an icon was found. It feeds both the count fallback
            // and the log.
            ItemDrop.ItemData wornItem = icon != null ? ReadSlotItem(slot) : null;
            if (string.IsNullOrEmpty(countTxt)) countTxt = FormatStackFromItem(wornItem);
            if (string.IsNullOrEmpty(countTxt) && !string.IsNullOrEmpty(amountTxt))
                countTxt = MagiaHud2PanelRules.FormatStackFromAmountText(amountTxt);
            // With no usable child image, the slot's own Image is used as the icon.
            if (icon == null)
            {
                Image img0 = slot.GetComponent<UnityEngine.UI.Image>();
                if (img0 != null && img0.sprite != null) icon = img0;
            }
            if (icon != null && icon.sprite != null)
                DrawSprite(ir, icon.sprite, icon.color.a > 0.01f ? icon.color : Color.white);
            if (!string.IsNullOrEmpty(keyTxt))
            {
                float fs = Mathf.Max(1f, sq.H * 0.22f);
                Rect kr = new Rect(sq.X - sq.W * 0.1f, sq.Y - fs * 0.15f, sq.W * 1.2f, fs);
                // For example, sq.H=64 gives fs=14.08 and asks for font 11. That snaps to 11,
                // because 14 is 3 away and the preference allows only 1 more than the best
                // distance.
                s_lbl.fontSize = SnapHudFont(Mathf.RoundToInt(fs * 0.75f), 14f);
                OutlineLabel(kr, keyTxt, s_lbl, Color.white);
            }
            if (!string.IsNullOrEmpty(countTxt))
            {
                float cfs = Mathf.Max(1f, sq.H * 0.28f);
                // For example, sq.H=64 gives cfs=17.92 and asks for font 13. That snaps to 14,
                // because the preferred 18 is 5 away, beyond the 2 it would need to be within.
                int cInt = SnapHudFont(Mathf.RoundToInt(cfs * 0.72f), 18f);
                s_count.fontSize = cInt;
                MagiaHud2PanelRules.CountLabelRect(
                    sq.X, sq.Y, sq.W, sq.H, cInt, scale1920, CountDown940,
                    out float lx, out float ly, out float lw, out float lh);
                Rect cr = new Rect(lx, ly, lw, lh);
                OutlineLabel(cr, countTxt, s_count, Color.white);
            }
            if (qsLog != null)
            {
                string itName = "-"; int stack = 0; int maxStack = 0;
                try
                {
                    if (wornItem != null && wornItem.m_shared != null)
                    {
                        itName = string.IsNullOrEmpty(wornItem.m_shared.m_name) ? "?" : wornItem.m_shared.m_name;
                        stack = wornItem.m_stack;
                        maxStack = wornItem.m_shared.m_maxStackSize;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Qs699Name", ex); }
                qsLog.Append(' ').Append(slotIdx).Append("->")
                    .Append(itName).Append(" stack=").Append(stack).Append('/').Append(maxStack)
                    .Append(" txt=").Append(string.IsNullOrEmpty(countTxt) ? "-" : countTxt);
            }
            // Only the first slot of each bar passes log=true. LogOnce's bitmask then keeps the
            // qs0 line to one entry in total.
            if (log) LogOnce("qs0", icon, icon != null ? icon.sprite : null, ir);
        }

        private static string FormatStackFromItem(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return null;
            return MagiaHud2PanelRules.FormatStack(it.m_stack, it.m_shared.m_maxStackSize);
        }

        /// <summary>
        /// Reflection handles for HotkeyBar's private members, looked up once. If any lookup fails
        /// the handle stays null, and ReadSlotItem returns null from then on.
        /// </summary>
        private static bool s_hkTried;
        private static FieldInfo s_hkElements;
        private static FieldInfo s_hkItems;
        private static FieldInfo s_elGo;

        private static void EnsureHotkeyFields()
        {
            if (s_hkTried) return;
            s_hkTried = true;
            try
            {
                s_hkElements = typeof(HotkeyBar).GetField("m_elements", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                s_hkItems = typeof(HotkeyBar).GetField("m_items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Type ed = typeof(HotkeyBar).GetNestedType("ElementData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (ed != null) s_elGo = ed.GetField("m_go", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.EnsureHotkeyFields", ex); }
        }

        /// <summary>
        /// Finds the element of the parent HotkeyBar whose m_go transform is the slot, contains it,
        /// or sits inside it. It then returns the item whose m_gridPos.x equals that element's
        /// index. It returns null if the bar, a member, the element or the item is missing, or if
        /// anything throws.
        /// </summary>
        private static ItemDrop.ItemData ReadSlotItem(RectTransform slot)
        {
            if (slot == null) return null;
            try
            {
                HotkeyBar bar = slot.GetComponentInParent<HotkeyBar>();
                if (bar == null) return null;
                EnsureHotkeyFields();
                if (s_hkElements == null || s_hkItems == null || s_elGo == null) return null;
                System.Collections.IList els = s_hkElements.GetValue(bar) as System.Collections.IList;
                System.Collections.IList items = s_hkItems.GetValue(bar) as System.Collections.IList;
                if (els == null || items == null) return null;
                int idx = -1;
                for (int i = 0; i < els.Count; i++)
                {
                    object ed = els[i];
                    if (ed == null) continue;
                    GameObject go = s_elGo.GetValue(ed) as GameObject;
                    if (go == null) continue;
                    Transform t = go.transform;
                    if (t == slot || slot.IsChildOf(t) || t.IsChildOf(slot)) { idx = i; break; }
                }
                if (idx < 0) return null;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData it = items[i] as ItemDrop.ItemData;
                    if (it != null && it.m_gridPos.x == idx) return it;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.ReadSlotItem", ex); }
            return null;
        }
        /// <summary>
        /// Stays null until Bind succeeds. The tried flag keeps binding to a single attempt.
        /// </summary>
        private static ConfigEntry<float> s_countDown940;
        private static bool s_countDown940Tried;

        /// <summary>
        /// Snaps a wanted size to the nearest of 11, 14 or 18. It switches to the preferred size
        /// when that size is within 1 of the best distance. For example, want=12 with prefer=14
        /// gives 11 at distance 1, and 14 is 2 away, so 14 is used. Want=9 with prefer=18 keeps 11.
        /// </summary>
        private static int SnapHudFont(int want, float prefer)
        {
            float[] modes = { 11f, 14f, 18f };
            float best = modes[0];
            float bestDist = Mathf.Abs(want - best);
            for (int i = 1; i < modes.Length; i++)
            {
                float d = Mathf.Abs(want - modes[i]);
                if (d < bestDist) { best = modes[i]; bestDist = d; }
            }
            if (Mathf.Abs(prefer - best) > 0.5f && Mathf.Abs(want - prefer) <= bestDist + 1f)
                best = prefer;
            int r = Mathf.RoundToInt(best);
            if (r < 10) r = 10;
            return r;
        }

        /// <summary>
        /// Accepts up to 6 characters made only of digits, K, k or '+', with a digit first. For
        /// example, "12" and "3K" pass, but "+5" and "1.5K" do not.
        /// </summary>
        private static bool LooksLikeCount(string t)
        {
            if (string.IsNullOrEmpty(t) || t.Length > 6) return false;
            if (t.IndexOf('/') >= 0) return false;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if ((c < '0' || c > '9') && c != 'K' && c != 'k' && c != '+') return false;
            }
            return t.Length > 0 && char.IsDigit(t[0]);
        }

        private static void OutlineLabel(Rect r, string text, GUIStyle st, Color face)
        {
            // The outline offset is 8% of the font size with a floor of 1.2 px. Font 14 gives 1.2
            // and font 18 gives 1.44.
            float off = Mathf.Max(1.2f, st.fontSize * 0.08f);
            Color oc = new Color(0.04f, 0.03f, 0.02f, 0.92f);
            st.normal.textColor = oc;
            Rect r2 = new Rect(r.x + off, r.y, r.width, r.height);
            Rect r3 = new Rect(r.x - off, r.y, r.width, r.height);
            Rect r4 = new Rect(r.x, r.y + off, r.width, r.height);
            Rect r5 = new Rect(r.x, r.y - off, r.width, r.height);
            Rect r6 = new Rect(r.x + off, r.y + off, r.width, r.height);
            Rect r7 = new Rect(r.x - off, r.y - off, r.width, r.height);
            Rect r8 = new Rect(r.x + off, r.y - off, r.width, r.height);
            Rect r9 = new Rect(r.x - off, r.y + off, r.width, r.height);
            // Eight near-black copies are drawn shifted in every direction, then the face copy on
            // top, which gives an outline without a shader. The style is left with the face color.
            GUI.Label(r2, text, st); GUI.Label(r3, text, st);
            GUI.Label(r4, text, st); GUI.Label(r5, text, st);
            GUI.Label(r6, text, st); GUI.Label(r7, text, st);
            GUI.Label(r8, text, st); GUI.Label(r9, text, st);
            st.normal.textColor = face;
            GUI.Label(r, text, st);
        }

        private static void DrawSprite(Rect r, Sprite sp, Color col)
        {
            if (sp == null) return;
            Texture2D tex = sp.texture;
            if (tex == null) return;
            Rect tr = sp.textureRect;
            float tw = tex.width, th = tex.height;
            if (tw < 1 || th < 1) return;
            // Converts the sprite's pixel rect inside its texture into normalized coordinates, so
            // a sprite packed in an atlas draws only its own region. Both share the texture's
            // bottom-left origin.
            Rect uv = new Rect(tr.x / tw, tr.y / th, tr.width / tw, tr.height / th);
            Color old = GUI.color;
            GUI.color = col;
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            GUI.color = old;
        }

        private static int s_logMask;
        private static void LogOnce(string tag, UnityEngine.UI.Image img, Sprite sp, Rect r)
        {
            // Tags map to bits, and any other tag maps to 0 and is ignored. Each tag is logged
            // once per session.
            int bit = tag == "gp" ? 1 : tag == "food0" ? 2 : tag == "qs0" ? 4 : 0;
            if (bit == 0 || (s_logMask & bit) != 0) return;
            try
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append("[685-qs] overlay.").Append(tag);
                sb.Append(" rect=(").Append(r.x.ToString("F0")).Append(',').Append(r.y.ToString("F0"))
                    .Append(' ').Append(r.width.ToString("F0")).Append('x').Append(r.height.ToString("F0")).Append(')');
                sb.Append(" sprite=").Append(sp != null ? sp.name : "null");
                sb.Append(" spriteOk=").Append(sp != null);
                sb.Append(" imgEn=").Append(img != null && img.enabled);
                sb.Append(" a=").Append(img != null ? img.color.a.ToString("F2") : "-");
                sb.Append(" activeInHierarchy=").Append(img != null && img.gameObject.activeInHierarchy);
                if (img != null)
                {
                    RectTransform rt = img.rectTransform;
                    sb.Append(" sibling=").Append(rt != null ? rt.GetSiblingIndex() : -1);
                    Canvas cv = img.canvas;
                    sb.Append(" canvasOrder=").Append(cv != null ? cv.sortingOrder : -999);
                    sb.Append(" override=").Append(cv != null && cv.overrideSorting);
                }
                sb.Append(" imguiDepth=-870 (nad ramami −860)");
                MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
                // The bit is set only after the line is written, so a failure while building it is
                // retried on the next repaint.
                s_logMask |= bit;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHud2Overlay.Log", ex); }
        }
    }
}
