/*
 * Loads and caches the belt UI textures from embedded resources under one name prefix. Most
 * properties go through Tex, which caches by file name; effect icons use their own loader and
 * cache keys. Two textures are cut out of larger images once and kept in static fields. If a load
 * fails, the cut-outs fall back to RingRune and PanelBg.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltAssets
    {
        private const string Pref = "MagiaRuniczna.Pas.";
        private static readonly Dictionary<string, Texture2D> s_cache =
            new Dictionary<string, Texture2D>(24);

        internal static Texture2D PanelBg => Tex("panel_bg.jpg");
        internal static Texture2D PanelLarge => Tex("panel_large.png");
        internal static Texture2D PanelWide => Tex("panel_wide.png");
        internal static Texture2D SheetBars => Tex("sheet_bars.png");
        internal static Texture2D SheetSmallPanels => Tex("sheet_small_panels.png");
        internal static Texture2D PanelThin => ThinFromSheet();
        internal static Texture2D BarTitle => Tex("bar_title.png");
        internal static Texture2D BarButton => Tex("bar_button.png");
        internal static Texture2D BarCard => Tex("bar_card.png");
        internal static Texture2D SlotFrame => Tex("slot_frame.png");
        internal static Texture2D Belt => Tex("belt_flat.png");
        internal static Texture2D SlotEmpty => Tex("slot_empty.png");
        internal static Texture2D SlotRune => Tex("slot_rune.png");
        internal static Texture2D SlotSelected => Tex("slot_selected.png");
        internal static Texture2D RingEmpty => Tex("ring_empty.png");
        internal static Texture2D RingRune => Tex("ring_rune.png");
        internal static Texture2D RingSelected => Tex("ring_selected.png");
        internal static Texture2D Card => Tex("card_effect.png");

        internal static Texture2D ClassStale => Tex("class_stale_64.png");
        internal static Texture2D ClassSit => Tex("class_sytuacyjne_64.png");
        internal static Texture2D ClassBoj => Tex("class_bojowe_64.png");
        internal static Texture2D ClassStale32 => Tex("class_stale_32.png");
        internal static Texture2D ClassSit32 => Tex("class_sytuacyjne_32.png");
        internal static Texture2D ClassBoj32 => Tex("class_bojowe_32.png");

        /// <summary>
        /// Any class other than Sytuacyjne and Stale gets the Boj icon; ClassIcon32 follows the
        /// same mapping.
        /// </summary>
        internal static Texture2D ClassIcon(MagiaBeltClass c)
        {
            switch (c)
            {
                case MagiaBeltClass.Sytuacyjne:
                    return ClassSit;
                case MagiaBeltClass.Stale:
                    return ClassStale;
                default:
                    return ClassBoj;
            }
        }

        internal static Texture2D ClassIcon32(MagiaBeltClass c)
        {
            switch (c)
            {
                case MagiaBeltClass.Sytuacyjne:
                    return ClassSit32;
                case MagiaBeltClass.Stale:
                    return ClassStale32;
                default:
                    return ClassBoj32;
            }
        }

        internal static Color ClassColor(MagiaBeltClass c)
        {
            switch (c)
            {
                case MagiaBeltClass.Sytuacyjne:
                    return new Color(0.35f, 0.55f, 0.95f);
                case MagiaBeltClass.Stale:
                    return new Color(0.95f, 0.82f, 0.22f);
                default:
                    return new Color(0.92f, 0.28f, 0.25f);
            }
        }

        /// <summary>
        /// An empty or unknown effect id falls back to the Stale colour.
        /// </summary>
        internal static Color GlyphColorForEffect(string effectId)
        {
            if (string.IsNullOrEmpty(effectId))
            {
                return ClassColor(MagiaBeltClass.Stale);
            }

            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(effectId);
            return ClassColor(d != null ? d.Class : MagiaBeltClass.Stale);
        }

        internal static Texture2D IconFor(MagiaBeltEffectDef e)
        {
            if (e == null || string.IsNullOrEmpty(e.IconKey))
            {
                return null;
            }

            return EffectIcon(e.IconKey);
        }

        internal static Texture2D EffectIcon(string iconKey)
        {
            if (string.IsNullOrEmpty(iconKey))
            {
                return null;
            }

            // Appends .png only when missing, checked case-insensitively: "Fehu" becomes
            // "Fehu.png" and "a.PNG" is kept.
            string file = iconKey.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? iconKey
                : iconKey + ".png";
            // The "icon:" prefix keeps icon keys apart from Tex's plain file-name keys in the
            // shared cache.
            string ck = "icon:" + file;
            Texture2D t;
            if (s_cache.TryGetValue(ck, out t))
            {
                return t;
            }

            t = MagiaPillar.LoadTexture("MagiaRuniczna.PasIcons." + file, false, false);
            // A null result is stored too, so a missing icon is looked up only once and then
            // returns null from the cache.
            s_cache[ck] = t;
            return t;
        }

        internal static Texture2D TrofeumRama => Tex("trofeum_rama.png");
        internal static Texture2D EssMedalion => Tex("esencja_medalion_pusty.png");
        internal static Texture2D BtnSave => Tex("button_save.png");
        internal static Texture2D BtnLoad => Tex("button_load.png");
        internal static Texture2D Frame => Tex("frame_tall.png");

        internal static Texture2D BarGreen => Tex("bar_green.png");
        internal static Texture2D BarRed => Tex("bar_red.png");
        internal static Texture2D EssBar => Tex("esencja_bar.png");
        internal static Texture2D HudZdrowie => Tex("hud_zdrowie.png");
        internal static Texture2D HudPrzeplyw => Tex("hud_przeplyw.png");
        internal static Texture2D HudPrzeplywFlowOnly => FlowOnly();

        private static Texture2D s_flowOnly;
        private static Texture2D s_panelThin;

        /// <summary>
        /// Cuts a circle out of the HUD image into its own texture, keeping only pixels inside the
        /// radius and mirroring the right half onto the left. The result is cached in s_flowOnly;
        /// when it cannot be built, RingRune is returned and the next call tries again.
        /// </summary>
        private static Texture2D FlowOnly()
        {
            if (s_flowOnly != null)
            {
                return s_flowOnly;
            }

            try
            {
                Texture2D src = MagiaPillar.LoadTexture(Pref + "hud_przeplyw.png", false, false, true);
                if (src == null)
                {
                    return RingRune;
                }

                const float ocx = 826.79f;
                const float ocy = 152.95f;
                const float outer = 148.96f;
                // Bounding box of the circle plus a 2-pixel margin, in top-down pixel coordinates:
                // x 675..978 and y 1..304, a 303×303 crop before clamping to the image.
                int x0 = (int)Math.Floor(ocx - outer - 2f);
                int y0 = (int)Math.Floor(ocy - outer - 2f);
                int x1 = (int)Math.Ceiling(ocx + outer + 2f);
                int y1 = (int)Math.Ceiling(ocy + outer + 2f);
                x0 = Mathf.Max(0, x0);
                y0 = Mathf.Max(0, y0);
                x1 = Mathf.Min(src.width, x1);
                y1 = Mathf.Min(src.height, y1);
                int w = x1 - x0;
                int h = y1 - y0;
                // A crop under 8 pixels on a side means the source is too small for the circle.
                if (w < 8 || h < 8)
                {
                    MagiaPillar.UploadGpu(src);
                    return RingRune;
                }

                Texture2D o = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
                {
                    name = "hud_przeplyw_flow_only",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                float rr = outer * outer;
                for (int yy = 0; yy < h; yy++)
                {
                    float py = y0 + yy + 0.5f;
                    for (int xx = 0; xx < w; xx++)
                    {
                        float px = x0 + xx + 0.5f;
                        float dx = px - ocx;
                        float dy = py - ocy;
                        // Pixels outside the radius become fully transparent.
                        if (dx * dx + dy * dy > rr)
                        {
                            o.SetPixel(xx, h - 1 - yy, new Color(0f, 0f, 0f, 0f));
                            continue;
                        }

                        // Left of the centre the source x is reflected across it (2·ocx − px), so
                        // both halves show the right half's pixels.
                        int sx = Mathf.Clamp((int)(px < ocx ? 2f * ocx - px : px), 0, src.width - 1);
                        // Source rows are flipped because the loop counts y from the top while
                        // Texture2D rows start at the bottom; output row h−1−yy flips back the
                        // same way.
                        int sy = src.height - 1 - Mathf.Clamp((int)py, 0, src.height - 1);
                        Color s = src.GetPixel(sx, sy);
                        o.SetPixel(xx, h - 1 - yy, s);
                    }
                }

                // Pixels are applied to the texture once, after the whole loop.
                o.Apply(false, false);
                MagiaPillar.UploadGpu(o);
                MagiaPillar.UploadGpu(src);
                s_flowOnly = o;
                s_cache["hud_przeplyw_flow_only"] = o;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltAssets.FlowOnly", e);
                return RingRune;
            }

            return s_flowOnly ?? RingRune;
        }

        /// <summary>
        /// Cuts a fixed 414×373 panel out of the small-panels sheet once and caches it; PanelBg
        /// stands in if the sheet is missing or too small.
        /// </summary>
        private static Texture2D ThinFromSheet()
        {
            if (s_panelThin != null)
            {
                return s_panelThin;
            }

            try
            {
                Texture2D src = MagiaPillar.LoadTexture(Pref + "sheet_small_panels.png", false, false, true);
                if (src == null)
                {
                    return PanelBg;
                }

                const int x = 68;
                const int ySg = 25;
                const int w = 414;
                const int h = 373;
                // Converts the top-based y of 25 into Unity's bottom-based row: for a 1024-high
                // sheet yUni = 1024 − 398 = 626.
                int yUni = src.height - (ySg + h);
                if (yUni < 0 || x + w > src.width || yUni + h > src.height)
                {
                    MagiaPillar.UploadGpu(src);
                    return PanelBg;
                }

                Texture2D o = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
                {
                    name = "panel_thin_753",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // GetPixels throws if the rectangle leaves the texture, hence the bounds check
                // above.
                o.SetPixels(src.GetPixels(x, yUni, w, h));
                o.Apply(false, false);
                MagiaPillar.UploadGpu(o);
                MagiaPillar.UploadGpu(src);
                s_panelThin = o;
                s_cache["panel_thin_753"] = o;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltAssets.ThinFromSheet", e);
                return PanelBg;
            }

            return s_panelThin ?? PanelBg;
        }

        /// <summary>
        /// Only non-null textures are cached, so a failed load is retried on the next access.
        /// </summary>
        private static Texture2D Tex(string file)
        {
            Texture2D t;
            if (s_cache.TryGetValue(file, out t) && t != null)
            {
                return t;
            }

            t = MagiaPillar.LoadTexture(Pref + file, false, false);
            if (t != null)
            {
                s_cache[file] = t;
            }

            return t;
        }
    }
}
