/*
 * Crops fully transparent borders off textures and draws them at their own proportions, centred in
 * a box, with Unity's immediate-mode GUI. Trim scans the pixels for alpha above 8, copies that
 * bounding box into a new RGBA32 texture, and records both the result and its content size in two
 * static dictionaries keyed by the source's instance ID. ContentSize reads the size cache and
 * calls Trim on a miss. DrawFit and DrawWidth trim, take the content size, place a centred rect
 * with Fit or FitWidth and draw into it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Przycinanie przezroczystych marginesów tekstur i rysowanie ich
    /// w proporcjach, wyśrodkowanych w skrzyni.</summary>
    internal static class MagiaUiAspect
    {
        /// <summary>
        /// Holds either the cropped copy or the source itself when no crop applies, so each source
        /// is scanned once.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> s_trim =
            new Dictionary<int, Texture2D>(32);
        /// <summary>
        /// Content size per source ID; every branch of Trim writes it together with s_trim.
        /// </summary>
        private static readonly Dictionary<int, Vector2> s_size =
            new Dictionary<int, Vector2>(32);

        /// <summary>Odcina przezroczyste marginesy; wynik i rozmiar zawartości w pamięci
        /// podręcznej. Tekstura nieczytelna, pusta albo bez marginesów wraca bez zmian.</summary>
        internal static Texture2D Trim(Texture2D src)
        {
            if (src == null) return null;
            int key = src.GetInstanceID();
            Texture2D cached;
            // Unity's == treats a destroyed texture as null, so a destroyed cached copy is rebuilt
            // instead of returned.
            if (s_trim.TryGetValue(key, out cached) && cached != null) return cached;
            try
            {
                // GetPixels32 needs a readable texture, so a non-readable one is cached unchanged
                // at full size.
                if (!src.isReadable)
                {
                    s_trim[key] = src;
                    s_size[key] = new Vector2(src.width, src.height);
                    return src;
                }
                Color32[] px = src.GetPixels32();
                int w = src.width, h = src.height;
                // The box starts inverted (min at the far edges, max at 0), so the first visible
                // pixel sets all four bounds.
                int minX = w, minY = h, maxX = 0, maxY = 0;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (px[y * w + x].a > 8)   // prawie przezroczyste piksele pomijane
                        {
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                        }
                // Only true when no pixel passed the alpha test, i.e. the texture is entirely
                // (near) transparent.
                if (maxX < minX)
                {
                    s_trim[key] = src;               // pusta tekstura — nie ruszaj
                    s_size[key] = new Vector2(w, h);
                    return src;
                }
                int nw = maxX - minX + 1, nh = maxY - minY + 1;
                // Cropping is skipped when at most two columns and two rows would go, e.g. 64×64
                // with content 62×63.
                if (nw >= w - 2 && nh >= h - 2)      // już nie ma czego uciąć
                {
                    s_trim[key] = src;
                    s_size[key] = new Vector2(w, h);
                    return src;
                }
                Color32[] crop = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                        crop[y * nw + x] = px[(minY + y) * w + (minX + x)];
                Texture2D t = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
                t.name = src.name + "_trim";
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels32(crop);
                // Uploads without mipmaps and drops the CPU-side pixel copy, so the cropped
                // texture is no longer readable.
                t.Apply(false, true);
                s_trim[key] = t;
                s_size[key] = new Vector2(nw, nh);
                return t;
            }
            catch (Exception e)
            {
                // On failure the source is cached so the scan is not retried on every draw.
                MagiaLog.Site("MagiaUiAspect.Trim", e);
                s_trim[key] = src;
                s_size[key] = new Vector2(src.width, src.height);
                return src;
            }
        }

        /// <summary>Rozmiar zawartości po przycinaniu (do liczenia Fit).</summary>
        internal static Vector2 ContentSize(Texture2D src)
        {
            if (src == null) return new Vector2(1f, 1f);
            int key = src.GetInstanceID();
            Vector2 sz;
            if (s_size.TryGetValue(key, out sz)) return sz;
            Trim(src);
            return s_size.TryGetValue(key, out sz) ? sz : new Vector2(src.width, src.height);
        }

        /// <summary>Dopasowanie tekstury do skrzyni w proporcjach — nie zniekształca.</summary>
        internal static Rect Fit(Rect box, float contentW, float contentH)
        {
            // Guards the division below against zero or negative sizes.
            if (contentW < 1f) contentW = 1f;
            if (contentH < 1f) contentH = 1f;
            float aspect = contentW / contentH;
            // Fills the width first and falls back to the height. Box 200×100 with content
            // 400×100: aspect 4, h=50 fits, drawn at y offset 25. Content 100×100: h=200 is too
            // tall, so 100×100 at x offset 50.
            float w = box.width, h = w / aspect;
            if (h > box.height) { h = box.height; w = h * aspect; }
            return new Rect(box.x + (box.width - w) * 0.5f, box.y + (box.height - h) * 0.5f, w, h);
        }

        /// <summary>Dopasowanie w podanych proporcjach, najpierw po szerokości skrzyni.</summary>
        internal static Rect FitWidth(Rect box, float aspect)
        {
            // Any aspect below 0.01, including zero or negative, is drawn square.
            if (aspect < 0.01f) aspect = 1f;
            float w = box.width, h = w / aspect;
            if (h > box.height) { h = box.height; w = h * aspect; }
            return new Rect(box.x + (box.width - w) * 0.5f, box.y + (box.height - h) * 0.5f, w, h);
        }

        /// <summary>Rysuje teksturę uciętą do zawartości, dopasowaną do skrzyni bez
        /// zniekształceń, od centrum skrzyni.</summary>
        internal static void Draw(Rect box, Texture2D src) { DrawFit(box, src); }

        /// <summary>Jak Draw; zwraca prostokąt, w którym narysowano.</summary>
        internal static Rect DrawFit(Rect box, Texture2D src)
        {
            // Returns the box unchanged without drawing when there is nothing to draw or no room.
            if (src == null || box.width < 1f || box.height < 1f) return box;
            Texture2D t = Trim(src);
            // Keyed by the source, matching what Trim stored for it.
            Vector2 cs = ContentSize(src);
            Rect fit = Fit(box, cs.x, cs.y);
            // StretchToFill does not distort because fit already has the content's proportions.
            GUI.DrawTexture(fit, t, ScaleMode.StretchToFill, true);
            return fit;
        }

        /// <summary>Rysuje teksturę uciętą do zawartości przez FitWidth; zwraca
        /// prostokąt, w którym narysowano.</summary>
        internal static Rect DrawWidth(Rect box, Texture2D src)
        {
            // Only the width is checked; a zero-height box gives a fit of height 0.
            if (src == null || box.width < 1f) return box;
            Texture2D t = Trim(src);
            Vector2 cs = ContentSize(src);
            // Mathf.Max keeps the aspect finite when the content height is zero.
            Rect fit = FitWidth(box, cs.x / Mathf.Max(1f, cs.y));
            GUI.DrawTexture(fit, t, ScaleMode.StretchToFill, true);
            return fit;
        }
    }
}
