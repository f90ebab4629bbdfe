/*
 * Draws a rune badge over item icons in the inventory grid, the hotkey bar and IMGUI windows.
 * Apply resolves private game fields by reflection and attaches GridPost and BarPost as postfixes.
 * After each game refresh these map items to slots in a per-instance GridState, lazily create a
 * Mark child image with Make, and call Show, which picks a glow sprite, a plain badge sprite or
 * hides the overlay. Glow textures and both kinds of sprites are built on first use per rune and
 * cached in static arrays. DrawImgui reuses the same textures and the LitBox geometry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace MagiaRuniczna;

/// <summary>
/// Odznaka runiczna na ikonach<br/><br/>
///
/// Trzy stany: runa, runa-i-poświata, nic. Odznaka siedzi w siatce ekwipunku
/// (Postfix po InventoryGrid.UpdateGui), na pasku szybkiego wyboru (Postfix po
/// HotkeyBar.UpdateIcons) i w oknach IMGUI. Nakładka to osobny obrazek nad ikoną:
/// nigdy nie przemalowujemy pikseli pod spodem. Każdy błąd jest łapany i logowany,
/// żeby plugin nie wywalił paska ani siatki.
/// </summary>
internal static class MagiaEnchantIcons
{
    /// <summary>Odświeżanie stanów (runa zniknęła - lepiej zauważyć w ułamku sekundy, niż nigdy).</summary>
    private const float StateEvery = .25f;

    /// <summary>Pasek szybkiego wyboru odświeżamy rzadziej.</summary>
    private const float HotbarEvery = .2f;

    /// <summary>
    /// Część boku nakładki zajmowana przez runę.
    /// </summary>
    internal const float LitFill = .5f;

    /// <summary>Bok tekstur odznak w pikselach.</summary>
    private const int LitSide = 96;

    /// <summary>Poświata per runa jako sprite nakładki.</summary>
    private static readonly Sprite[] s_lit = new Sprite[24];

    /// <summary>Poświata per runa jako <see cref="Texture2D"/>, także do rysowania w IMGUI.</summary>
    private static readonly Texture2D[] s_litTex = new Texture2D[24];

    /// <summary>Odznaka runy bez poświaty per runa.</summary>
    private static readonly Sprite[] s_red           = new Sprite[24];
    /// <summary>
    /// Read as a non-generic IList so the element type never has to be named; GridPost returns
    /// early while this is null.
    /// </summary>
    private static FieldInfo? s_elemsField;              // InventoryGrid.m_elements (IList)
    /// <summary>
    /// Cached m_icon field of a grid element; IconOf resolves it again when the element's runtime
    /// type differs from the field's declaring type.
    /// </summary>
    private static FieldInfo? s_elIcon;                  // m_icon elementu siatki

    /// <summary>
    /// Keyed by the Unity instance ID of each InventoryGrid.
    /// </summary>
    private static readonly Dictionary<int, GridState> s_grids   = new();

    /// <summary>
    /// Keyed by HotkeyBar instance ID; each GridState here also holds the bar's refresh timer.
    /// </summary>
    private static readonly Dictionary<int, GridState> s_bars    = new();
    /// <summary>
    /// Accessor for the grid's inventory, whose item grid positions are mapped to element indices.
    /// </summary>
    private static AccessTools.FieldRef<InventoryGrid, Inventory>? s_inv;
    /// <summary>
    /// s_hbElems and s_hbItems live on HotkeyBar, while s_hbGo and s_hbIcon live on its nested
    /// ElementData type.
    /// </summary>
    private static FieldInfo? s_hbElems, s_hbGo, s_hbIcon, s_hbItems;    // pasek szybkiego wyboru

    /// <summary>
    /// Podpina postfiksy pod InventoryGrid.UpdateGui i HotkeyBar.UpdateIcons.
    /// </summary>
    internal static void Apply(Harmony h)
    {
        // Grid and bar setup sit in separate try blocks, so a failure in one still lets the other
        // patch go in.
        try
        {
            s_elemsField              = AccessTools.Field(typeof(InventoryGrid), "m_elements");
            s_inv                     = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
            var upd = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
            if (upd is not null)
            {
                h.Patch(
                    upd, postfix: new HarmonyMethod(typeof(MagiaEnchantIcons), nameof(GridPost)));
            }
            else
            {
                MagiaLog.Once("ench-icons-grid", "Ikony zaklęć: brak InventoryGrid.UpdateGui", LogLevel.Warning);
            }
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaEnchantIcons.Apply grid", e);
        }

        try
        {
            s_hbElems                    = AccessTools.Field(typeof(HotkeyBar), "m_elements");
            s_hbItems                    = AccessTools.Field(typeof(HotkeyBar), "m_items");
            var dataType = AccessTools.Inner(typeof(HotkeyBar), "ElementData");
            if (dataType is not null)
            {
                s_hbGo   = AccessTools.Field(dataType, "m_go");
                s_hbIcon = AccessTools.Field(dataType, "m_icon");
            }
            var upd = AccessTools.Method(typeof(HotkeyBar), "UpdateIcons");
            // BarPost dereferences all four handles with ! and no null checks, so the postfix is
            // attached only when every one resolved.
            if (upd is not null && s_hbElems is not null && s_hbItems is not null && s_hbGo is not null && s_hbIcon is not null)
            {
                h.Patch(
                    upd, postfix: new HarmonyMethod(typeof(MagiaEnchantIcons), nameof(BarPost)));
            }
            else
            {
                MagiaLog.Once("ench-icons-bar", "Ikony zaklęć: brak HotkeyBar.UpdateIcons – pasek bez znaku runy", LogLevel.Warning);
            }
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaEnchantIcons.Apply bar", e);
        }
    }

    /// <summary>
    /// Encodes one int: -1 means no rune, 0..99 a plain rune index, and 100 + rune a glowing rune.
    /// Rune 5 gives 105 when glowing and 5 otherwise; Show recovers the index as st - 100.
    /// </summary>
    internal static int StateCode(int rune, bool glows) => rune < 0 ? -1 : (glows ? 100 + rune : rune);

    /// <summary>
    /// Returns -1 for a null item, for empty custom data (RuneOf is then never called) or for a
    /// negative rune.
    /// </summary>
    internal static int StateOf(ItemDrop.ItemData? it)
        => it is not null && it.m_customData is { Count: > 0 } ? MagiaItemBadge.RuneOf(it) is >= 0 and var rn ? StateCode(rn, MagiaEnchantLevels.Glows(it)) : -1 : -1;

    /// <summary>
    /// Centrum obrazka poświaty i jego boku. W UNITACH OBSZARU obrazka -
    /// proporcja wyszła z kodu runicznego (<see cref="MagiaItemBadge.Layout"/>
    /// i <see cref="LitFill"/>).
    /// </summary>
    internal static void LitBox(out float cx, out float cy, out float size)
    {
        // Layout is asked for a 1000-unit canvas, so dividing by 1000 yields fractions of the
        // icon.
        MagiaItemBadge.Layout(1000, out var gx, out var gy, out var side);
        cx   = gx / 1000f;
        // Anchor y grows upward; DrawImgui flips back with 1 - cy for GUI rects, whose y grows
        // downward.
        cy   = 1f - gy / 1000f;         // GUI y
        // If Layout gave side 250, size = 0.25 / 0.5 = 0.5, so the overlay covers half the icon
        // and the rune fills half of that box.
        size = side / 1000f / LitFill;  // runa zajmuje LitFill obszaru obrazka
    }

    /// <summary>
    /// Nakładka na jednej kratce.
    /// </summary>
    private sealed class Mark
    {
        /// <summary>
        /// Child overlay object; it compares equal to null once Unity destroys it along with the
        /// slot.
        /// </summary>
        internal GameObject? Lit;
        internal Image?      LitImg;
        internal Image?      Icon;
        internal ItemDrop.ItemData? Item;
        /// <summary>
        /// True while a non-glowing badge is shown; GridPost re-evaluates such marks on every call
        /// because IsBaked depends on the icon's current sprite.
        /// </summary>
        internal bool        Plain;       // odznaka na surowej ikonie
        /// <summary>
        /// Starts at -2, which no state code equals, so the first Show always applies, even for -1.
        /// </summary>
        internal int         State = -2;
    }

    /// <summary>Stan jednej siatki lub paska.</summary>
    private sealed class GridState
    {
        /// <summary>
        /// Unscaled time at which the next full state refresh becomes due.
        /// </summary>
        internal float NextState;
        /// <summary>
        /// Marks and Now are parallel arrays indexed by slot, reallocated together whenever the
        /// slot count changes.
        /// </summary>
        internal Mark?[] Marks = new Mark[0];
        internal ItemDrop.ItemData?[] Now = new ItemDrop.ItemData[0];
    }

    /// <summary>Obrazek ikony elementu siatki (pole m_icon).</summary>
    private static Image? IconOf(object? el)
    {
        if (el is null) return null;
        if (s_elIcon is null || s_elIcon.DeclaringType != el.GetType())
        {
            s_elIcon = el.GetType().GetField("m_icon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
        // Null when the field is missing or its value is not an Image.
        return s_elIcon?.GetValue(el) as Image;
    }

    private static void GridPost(InventoryGrid __instance)
    {
        try
        {
            // Unity's overloaded == also treats a destroyed grid as null.
            if (__instance == null || s_elemsField is null) return;
            if (s_elemsField.GetValue(__instance) is not IList list) return;
            var inv = s_inv!(__instance);
            if (list is null || inv is null) return;

            var key = __instance.GetInstanceID();
            if (!s_grids.TryGetValue(key, out var gs))
            {
                // Past 32 entries all grid states are forgotten, and later calls rebuild them from
                // empty.
                if (s_grids.Count > 32) s_grids.Clear();     // nie trzymamy starych siatek wiecznie
                gs = new GridState();
                s_grids[key] = gs;
            }

            var n = list.Count;
            var w = inv.GetWidth();
            if (gs.Marks.Length != n) { gs.Marks = new Mark[n]; gs.Now = new ItemDrop.ItemData[n]; }

            // przedmioty na ekranie
            Array.Clear(gs.Now, 0, n);
            foreach (var it in inv.GetAllItems())
            {
                // Row-major index, e.g. width 8 and position (3,2) give 2*8+3 = 19. Positions
                // outside 0..n-1 are dropped.
                var idx = it.m_gridPos.y * w + it.m_gridPos.x;
                if (idx >= 0 && idx < n) gs.Now[idx] = it;
            }

            // Full state recomputation runs at most every StateEvery seconds; in between, only
            // slots whose item reference changed are handled.
            var stateDue = Time.unscaledTime >= gs.NextState;
            if (stateDue) gs.NextState = Time.unscaledTime + StateEvery;

            for (var i = 0; i < n; i++)
            {
                var it = gs.Now[i];
                var mk = gs.Marks[i];
                if (mk is null && it is null) continue;
                // A slot is skipped when it has the same item object and no refresh is due, unless
                // it shows a plain badge, since the icon's sprite can change while the item stays.
                if (mk is not null && ReferenceEquals(mk.Item, it) && !stateDue && !(mk.State >= 0 && mk.Plain)) continue;

                var st = StateOf(it);
                if (mk is null)
                {
                    // Overlays are created only for slots that have a rune; existing marks with
                    // state -1 still reach Show, which hides them.
                    if (st < 0) continue;
                    var icon = IconOf(list[i]);
                    if (icon == null) continue;                      // układ zmienił się - nie zgadujemy
                    mk = gs.Marks[i] = Make(icon.transform);
                    mk.Icon = icon;
                }
                // The overlay went with its slot, so the mark is forgotten and rebuilt on a later
                // pass.
                if (mk.Lit == null) { gs.Marks[i] = null; continue; } // nakładka zniszczona razem z kratką
                mk.Item = it;
                // Show does nothing when neither the state nor the plain flag changed.
                Show(mk, st);
            }
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaEnchantIcons.GridPost", e);
        }
    }

    /// <summary>Pasek szybkiego wyboru.</summary>
    private static void BarPost(HotkeyBar __instance)
    {
        try
        {
            if (__instance == null) return;
            var key = __instance.GetInstanceID();
            if (!s_bars.TryGetValue(key, out var gs))
            {
                gs = new GridState();
                s_bars[key] = gs;
            }
            // Unlike the grid, the whole bar pass is throttled, so item changes also wait up to
            // HotbarEvery seconds.
            if (Time.unscaledTime < gs.NextState) return;
            gs.NextState = Time.unscaledTime + HotbarEvery;

            // The ! operators hold because Apply patches only after all four handles resolved.
            if (s_hbElems!.GetValue(__instance) is not IList list) return;
            if (s_hbItems!.GetValue(__instance) is not List<ItemDrop.ItemData> items) return;
            var n = list.Count;
            if (gs.Marks.Length != n) { gs.Marks = new Mark[n]; gs.Now = new ItemDrop.ItemData[n]; }

            Array.Clear(gs.Now, 0, n);
            foreach (var it in items)
            {
                // The bar slot is taken from the x coordinate alone.
                var i = it.m_gridPos.x;
                if (i >= 0 && i < n) gs.Now[i] = it;
            }

            for (var i = 0; i < n; i++)
            {
                var it = gs.Now[i];
                var mk = gs.Marks[i];
                // StateOf is computed for every slot on each pass; Show filters out unchanged
                // ones.
                var st = StateOf(it);
                if (mk is null)
                {
                    if (st < 0) continue;
                    var go   = s_hbGo!.GetValue(list[i]) as GameObject;
                    var icon = s_hbIcon!.GetValue(list[i]) as Image;
                    // A slot is skipped when either its GameObject or its Image is missing.
                    if (go == null || icon == null) continue;
                    mk = gs.Marks[i] = Make(icon.transform);
                    mk.Icon = icon;
                }
                if (mk.Lit == null) { gs.Marks[i] = null; continue; }
                mk.Item = it;
                Show(mk, st);
            }
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaEnchantIcons.BarPost", e);
        }
    }

    /// <summary>
    /// Odznaka na ikonę. Stan >= 100: runa z poświatą. Runa bez poświaty dostaje
    /// odznakę tylko wtedy, gdy ikona nie ma jej już wypalonej.
    /// </summary>
    private static void Show(Mark mk, int st)
    {
        // Plain means a rune without glow whose icon sprite does not already carry a baked rune; a
        // missing Icon counts as not baked.
        var plain = st >= 0 && st < 100 && !(mk.Icon != null && MagiaItemBadge.IsBaked(mk.Icon.sprite));
        if (mk.State == st && mk.Plain == plain) return;
        mk.State = st;
        mk.Plain = plain;
        var lit = st >= 100;
        if (lit)
        {
            mk.LitImg!.sprite = LitSprite(st - 100);
        }
        else if (plain)
        {
            mk.LitImg!.sprite = RedSprite(st);
        }
        // Example: state 3 on a baked icon gives plain false and lit false, so the overlay hides
        // while its old sprite stays assigned.
        mk.Lit!.SetActive((lit || plain) && mk.LitImg!.sprite != null);
    }

    /// <summary>
    /// Odznaka runy bez poświaty: obraz z <c>MagiaItemBadge.Compose</c>
    /// odwrócony w pionie do tekstury.
    /// </summary>
    internal static Texture2D? RedTex(int rune)
    {
        // Valid runes are 0..23, matching the cache arrays.
        if (rune is < 0 or >= 24) return null;
        var side = LitSide;
        var buf = new Color32[side * side];
        if (!MagiaItemBadge.Compose(buf, side, rune, side / 2f, side / 2f, side / 2f, out _, out _, out _, out _)) return null;
        var px0 = new Color32[side * side];
        // Texture rows start at the bottom, so buffer row y goes to row side-1-y; row 0 becomes
        // row 95.
        for (var y = 0; y < side; y++) System.Array.Copy(buf, y * side, px0, (side - 1 - y) * side, side);
        // HideAndDontSave keeps the texture out of scene saving and unused-asset unloading.
        var t = new Texture2D(side, side, TextureFormat.RGBA32, false){hideFlags = HideFlags.HideAndDontSave};
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.name = "MR_RunaOdznaka_" + rune;
        t.SetPixels32(px0);
        // Uploads without mipmaps and keeps the CPU copy readable.
        t.Apply(false, false);
        return t;
    }

    private static Sprite? RedSprite(int rune)
    {
        if (rune < 0 || rune >= s_red.Length) return null;
        if (s_red[rune] != null) return s_red[rune];
        var tex = RedTex(rune);
        // The sprite is cached, so each rune's texture is built only once through this path; the
        // pivot is centred at 100 pixels per unit.
        return tex == null ? null : s_red[rune] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
    }

    private static Mark Make(Transform icon)
    {
        var mk = new Mark();
        // Created with a RectTransform so anchor-based placement works under a UI parent.
        mk.Lit = new GameObject("MR_ZaklecieSwiecenie", typeof(RectTransform));
        var tr = (RectTransform)mk.Lit.transform;
        // worldPositionStays false makes the anchors relative to the icon's rect.
        tr.SetParent(icon, false);
        // Last sibling draws after the icon, so the badge sits on top.
        tr.SetAsLastSibling();
        LitBox(out var cx, out var cy, out var size);
        tr.anchorMin = new Vector2(cx - size / 2, cy - size / 2);
        tr.anchorMax = new Vector2(cx + size / 2, cy + size / 2);
        // Zero offsets make the overlay exactly fill its anchor box, so it scales with the icon.
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        mk.LitImg = mk.Lit.AddComponent<Image>();
        // Not a raycast target, so clicks and hover reach the slot underneath.
        mk.LitImg.raycastTarget = false;
        mk.LitImg.preserveAspect = true;
        // Stays hidden until Show picks a state.
        mk.Lit.SetActive(false);
        return mk;
    }

    /// <summary>Tekstura runy z poświatą, liczona raz na runę.</summary>
    internal static Texture2D? LitTex(int rune)
    {
        if (rune is < 0 or >= 24) return null;
        if (s_litTex[rune] != null) return s_litTex[rune];
        var side = LitSide;
        var buf = new Color32[side * side];
        if (!MagiaItemBadge.Compose(buf, side, rune, side / 2f, side / 2f, side / 2f,
                out _, out _, out var sz, out _))
        {
            return null;
        }

        // Przy kopiowaniu do tekstury odwracamy wiersze w pionie.
        var px0 = new Color32[side * side];
        for (var y = 0; y < side; y++)
            for (var x = 0; x < side; x++)
            {
                var p = buf[y * side + x];
                // Krycie runy: czerwień powyżej progu 60 skalowana do czerwieni odznaki, razy alfa.
                float a;
                if (p.a > 0)
                {
                    // Red at 60 or below gives 0, red at the badge red gives 1, and the midpoint
                    // gives 0.5; this is then scaled by source alpha.
                    var vi = Mathf.Clamp01((p.r - 60f) / (MagiaItemBadge.Red.r - 60f));
                    a = vi * (p.a / 255f);
                }
                else
                {
                    a = 0f;
                }
                // Poświata promienista od środka, pod runą.
                var dx  = x - side / 2f + .5f;
                var dy  = y - side / 2f + .5f;
                // Linear falloff from 1 at the centre to 0 at radius side/2 (48 px); corners clamp
                // to 0.
                var glo = Mathf.Clamp01(1f - new Vector2(dx, dy).magnitude / (side / 2f));
                // Squaring and scaling gives 0.42 at the centre and 0.5² * 0.42 = 0.105 at half
                // radius.
                glo = glo * glo * .42f;
                // Rune composited over glow, e.g. a = 0.5 and glo = 0.42 give 0.5 + 0.42*0.5 =
                // 0.71.
                var oa  = a + glo * (1f - a);
                // The colours are mixed weighted by coverage, then divided by oa to give straight
                // colour; a fully transparent pixel stays clear.
                Color rgb = oa <= 0f
                    ? Color.clear
                    : (new Color(1f, .80f, .55f) * a + new Color(1f, .42f, .18f) * glo * (1f - a)) / oa;
                // Written to the flipped row, as in RedTex.
                px0[(side - 1 - y) * side + x] = new Color(rgb.r, rgb.g, rgb.b, oa);
            }

        var t = new Texture2D(side, side, TextureFormat.RGBA32, false){hideFlags = HideFlags.HideAndDontSave};
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.name = "MR_RunaSwieci_" + rune;
        var px1 = px0;
        t.SetPixels32(px1);
        t.Apply(false, false);
        return s_litTex[rune] = t;
    }

    private static Sprite? LitSprite(int rune)
    {
        if (rune < 0 || rune >= s_lit.Length) return null;
        if (s_lit[rune] != null) return s_lit[rune];
        var tex = LitTex(rune);
        return tex == null ? null : s_lit[rune] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
    }

    /// <summary>
    /// Smoke-test nakładki.<br/><br/>
    /// Nakładka zbudowana w osobnej hierarchii..bez siatki i ikony, żeby złapać błędy
    /// Unity API w czasie inicjalizacji, zanim trafią do UI gracza.<br/>
    /// <c>out why</c> -> powód do logu.
    /// </summary>
    internal static bool OneRuneOk(out string why)
    {
        GameObject? go = null;
        try
        {
            // A bare object outside any canvas, so a failure here never touches visible UI.
            go = new GameObject("mr_smoke_ikona", typeof(RectTransform));
            var mk    = Make(go.transform);
            // Pilnujemy GDZIE węzeł zostaje, a nie tylko że działa.
            var count = go.transform.childCount;
            var lit   = (RectTransform)mk.Lit!.transform;
            LitBox(out var cx, out var cy, out _);
            var mid  = (lit.anchorMin + lit.anchorMax) * .5f;
            // The overlay centre must match LitBox within 0.005 in anchor units.
            var okOb = Mathf.Abs(mid.x - cx) < .005f && Mathf.Abs(mid.y - cy) < .005f;
            // Requires the badge in the lower-right quarter: left edge right of middle, centre
            // below middle (anchor y up).
            var okAr = lit.anchorMin.x > .5f && mid.y < .5f;
            why = $"nakładek {count}, środek {mid.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}/{mid.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}";
            // Passes only with exactly one child, one Image in the whole hierarchy and the overlay
            // still inactive.
            return count == 1 && okOb && okAr && !mk.Lit.activeSelf && go.GetComponentsInChildren<Image>(true).Length == 1;
        }
        catch (Exception e)
        {
            why = $"wyjątek {e.GetType().Name}";
            return false;
        }
        finally
        {
            // Destroy is deferred to the end of the frame, and runs on success and failure alike.
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>
    /// Ta sama odznaka w oknie zwykłym przez IMGUI.<br/>
    /// Najpierw ikona przedmiotu, potem odznaka lub poświata (GUI.DrawTexture).
    /// </summary>
    internal static void DrawImgui(Rect r, ItemDrop.ItemData? it)
    {
        if (it is null) return;
        var st = StateOf(it);
        var sp = it.GetIcon();
        if (sp != null && sp.texture != null)
        {
            // Converts the sprite's atlas rect to the normalized coordinates that
            // DrawTextureWithTexCoords expects.
            var tr = sp.textureRect;
            var w  = sp.texture.width;
            var h  = sp.texture.height;
            GUI.DrawTextureWithTexCoords(r, sp.texture, new Rect(tr.x / w, tr.y / h, tr.width / w, tr.height / h));
        }
        // When the item has no icon, sp is null here and is passed to IsBaked as is.
        if (st >= 0 && st < 100 && !MagiaItemBadge.IsBaked(sp))
        {
            // Odznaka na surową ikonę - gdy ikona nie ma wypalonej runy.
            var sr = RedSprite(st);
            if (sr != null)
            {
                LitBox(out var cx, out var cy, out var size);
                // For a 64x64 rect at (0,0) with cx .75, cy .25 and size .4, the rect is x = y =
                // 35.2 with width and height 25.6.
                GUI.DrawTexture(new Rect(r.x + (cx - size / 2) * r.width, r.y + (1 - cy - size / 2) * r.height, size * r.width, size * r.height),
                    sr.texture, ScaleMode.ScaleToFit);
            }
        }
        // Glowing states draw the glow texture instead of the plain badge.
        if (st >= 100)
        {
            var tx = LitTex(st - 100);
            if (tx != null)
            {
                LitBox(out var cx, out var cy, out var size);
                GUI.DrawTexture(new Rect(r.x + (cx - size / 2) * r.width, r.y + (1 - cy - size / 2) * r.height, size * r.width, size * r.height),
                    tx, ScaleMode.ScaleToFit);
            }
        }
    }
}
