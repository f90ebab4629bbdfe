/*
 * Finds a TMP_FontAsset for TMP_Text components created at runtime and caches it in a static
 * field, then gives those texts a shared copy of the font's material with an outline and underlay
 * added. Get resolves the font through TryResolve. While nothing is cached, each call runs a cheap
 * shallow pass over MessageHud, Hud and the TMP default, plus a throttled deeper attempt whose
 * scan of all loaded font assets runs at most once until ClearCache resets the state. Apply, Add
 * and CreateLabel all go through Get and Contrast, so they do nothing or return null while no font
 * can be found.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Czcionka Valheima dla komponentów TMP_Text. TMP potrzebuje prawdziwego TMP_FontAsset,
    // więc bierzemy go z istniejących tekstów MessageHud i Hud, potem z domyślnego fontu TMP,
    // a w ostateczności spośród wszystkich załadowanych assetów fontów.
    internal static class MagiaTmpFont
    {
        /// <summary>
        /// Cached font; once it is non-null, Get returns it immediately without searching again.
        /// </summary>
        static TMP_FontAsset s_font;
        /// <summary>
        /// Set when the deep scan has run, so later non-shallow passes skip FindObjectsOfTypeAll
        /// until ClearCache clears it.
        /// </summary>
        static bool s_triedDeep;
        /// <summary>
        /// Earliest unscaled time for the next non-shallow TryResolve; the value -999 lets the very
        /// first Get try it at once.
        /// </summary>
        static float s_nextDeepTry = -999f;

        /// <summary>
        /// Reading Ready runs the same resolution as Get, so checking it can itself find and cache
        /// a font.
        /// </summary>
        public static bool Ready { get { return Get() != null; } }

        public static TMP_FontAsset Get()
        {
            if (s_font != null) return s_font;

            TryResolve(true);
            // Example: if Get fails at time 10.0, the next non-shallow attempt is allowed at 12.0,
            // and calls in between run only the shallow pass.
            if (s_font == null && Time.unscaledTime >= s_nextDeepTry)
            {
                // Głębokie szukanie najwyżej co 2 s.
                s_nextDeepTry = Time.unscaledTime + 2f;
                TryResolve(false);
            }
            return s_font;
        }

        /// <summary>
        /// Resets all three fields, so the next Get searches again from scratch, including the deep
        /// scan, without waiting for the throttle.
        /// </summary>
        public static void ClearCache()
        {
            s_font = null;
            s_triedDeep = false;
            s_nextDeepTry = -999f;
        }

        static void TryResolve(bool shallow)
        {
            try
            {
                if (MessageHud.instance != null)
                {
                    if (MessageHud.instance.m_messageCenterText != null &&
                        MessageHud.instance.m_messageCenterText.font != null)
                        s_font = MessageHud.instance.m_messageCenterText.font;
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaTmpFont.TryResolve#2", ex); }

            // Font z tekstów Hud: najpierw font Valheima, inaczej pierwszy nie-Liberation.
            if (s_font == null)
            {
                try
                {
                    if (Hud.instance != null)
                    {
                        // Passing true also collects texts on inactive children of the Hud.
                        var tmps = Hud.instance.GetComponentsInChildren<TMP_Text>(true);
                        TMP_FontAsset firstTmp = null;
                        for (int i = 0; i < tmps.Length; i++)
                        {
                            var t = tmps[i];
                            if (t == null || t.font == null) continue;
                            var fn = t.font.name ?? "";
                            // Fonts whose name contains Liberation are skipped entirely. A name
                            // with Averia, Norse or Valheim wins at once; otherwise the first
                            // other font found is kept as the fallback.
                            if (fn.IndexOf("Liberation", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;
                            if (fn.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || fn.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || fn.IndexOf("Valheim", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            { firstTmp = t.font; break; }
                            if (firstTmp == null) firstTmp = t.font;
                        }
                        // This can assign null when no Hud text has a usable font, which leaves
                        // the TMP default as the next step.
                        s_font = firstTmp;
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaTmpFont.TryResolve#3", ex); }
            }

            // Domyślny font TMP.
            if (s_font == null)
            {
                // If the default is also null, only a non-shallow call goes on to the deep scan
                // below.
                try { s_font = TMP_Settings.defaultFontAsset; }
                catch (System.Exception ex) { MagiaLog.Site("MagiaTmpFont.TryResolve#4", ex); }
            }

            // Głębokie szukanie (jednorazowe): FindObjectsOfTypeAll wśród załadowanych fontów.
            if (s_font == null && !shallow && !s_triedDeep)
            {
                s_triedDeep = true;
                try
                {
                    // Picks in three tiers: an Averia or Norse font without Liberation in its
                    // name, then any font without Liberation, and finally the first asset of any
                    // name.
                    var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                    s_font = all?.FirstOrDefault(f =>
                            f != null && f.name != null
                            && f.name.IndexOf("Liberation", System.StringComparison.OrdinalIgnoreCase) < 0
                            && (f.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || f.name.IndexOf("Norse", System.StringComparison.OrdinalIgnoreCase) >= 0))
                         ?? all?.FirstOrDefault(f => f != null && f.name != null
                            && f.name.IndexOf("Liberation", System.StringComparison.OrdinalIgnoreCase) < 0)
                         ?? all?.FirstOrDefault();
                }
                catch (System.Exception ex) { MagiaLog.Site("MagiaTmpFont.TryResolve#5", ex); }
            }
        }

        /// Ustawia font gry i kontrast (outline+shadow) na podanych tekstach.
        public static void Apply(params TMP_Text[] texts)
        {
            var f = Get();
            // Without a font, nothing is touched, so contrast is not applied either.
            if (f == null || texts == null) return;
            for (int i = 0; i < texts.Length; i++)
                if (texts[i] != null) { texts[i].font = f; Contrast(texts[i]); }
        }

        // ── CONTRAST: wspólna kopia materiału fontu z obrysem i cieniem ──
        static Material s_contrast;
        static TMP_FontAsset s_contrastFont;
        internal const float OutlineWidth = 0.16f; // szerokość obrysu
        internal const float UnderlayAlpha = 0.7f; // krycie cienia (underlay)

        internal static void Contrast(TMP_Text t)
        {
            if (t == null) return;
            try
            {
                var fa = t.font;
                if (fa == null || fa.material == null) return;
                // One material is shared by every text that uses the same font. Meeting a
                // different font asset replaces the cached copy, and texts styled earlier keep the
                // previous material.
                if (s_contrast == null || s_contrastFont != fa)
                {
                    // Working on a copy leaves the font asset's own material unchanged.
                    var m = new Material(fa.material) { name = fa.material.name + " (Magia kontrast)" };
                    // Outline and underlay are set only if the shader exposes those properties;
                    // otherwise the copy keeps the base look.
                    if (m.HasProperty(ShaderUtilities.ID_OutlineWidth))
                    {
                        m.EnableKeyword("OUTLINE_ON");
                        m.SetFloat(ShaderUtilities.ID_OutlineWidth, OutlineWidth);
                        m.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 0.9f));
                    }
                    if (m.HasProperty(ShaderUtilities.ID_UnderlayColor))
                    {
                        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                        m.SetColor(ShaderUtilities.ID_UnderlayColor,
                            new Color(0f, 0f, 0f, UnderlayAlpha));
                        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.5f);
                        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.5f);
                        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.35f);
                        m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.2f);
                    }
                    s_contrast = m; s_contrastFont = fa;
                }
                // Skips the assignment when the text already uses the shared material.
                if (t.fontSharedMaterial != s_contrast) t.fontSharedMaterial = s_contrast;
            }
            catch (System.Exception ex) { MagiaLog.Site("MagiaTmpFont.Contrast", ex); }
        }

        /// <summary>Dodaje TextMeshProUGUI z fontem gry. null, gdy font niedostępny.</summary>
        public static TextMeshProUGUI Add(GameObject go)
        {
            if (go == null) return null;
            var f = Get();
            if (f == null) return null;
            // The object is deactivated while the component is added, so its enable callbacks run
            // on reactivation, after the font and material are set. An object that was already
            // inactive stays inactive.
            bool wasActive = go.activeSelf;
            if (wasActive) go.SetActive(false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = f;
            Contrast(tmp);
            if (wasActive) go.SetActive(true);
            return tmp;
        }

        /// Buduje pole tekstowe zakotwiczone w środku rodzica.
        public static TextMeshProUGUI CreateLabel(Transform parent, string name, Vector2 anchoredPos,
            Vector2 size, float fontSize, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            if (!Ready || parent == null) return null;
            var go = new GameObject(name, typeof(RectTransform));
            // The object stays inactive while it is configured. Add sees it as inactive and leaves
            // it that way, and the object is activated only at the end.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Centre anchors and pivot make anchoredPos an offset from the parent's centre and
            // make size the exact rect size.
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size; rt.anchoredPosition = anchoredPos;
            var t = Add(go);
            // If no text could be added, the empty object is destroyed so no bare child is left
            // under the parent.
            if (t == null) { Object.Destroy(go); return null; }
            t.fontSize = fontSize;
            t.alignment = align;
            // The label does not take raycasts, so it never blocks clicks meant for UI beneath it.
            t.raycastTarget = false;
            go.SetActive(true);
            return t;
        }
    }
}
