/*
 * Shows a fading panel in the top-right corner that lists the runes alphabetically with their
 * unlock levels, marks the active one and puts a rune icon beside each line. Show is meant to be
 * called repeatedly: it builds the overlay lazily, rebuilds the list only when the active rune
 * changes or the text is empty, and steps the canvas group's alpha toward 1 on each call. Rebuild
 * fills the text, FitFrame sizes the list and frame to it, and LayIcons places icons from TMP line
 * metrics, in that order because each step reads layout left by the one before. Hide fades out
 * step by step; HideNow hides at once.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Podgląd przy trzymaniu alt+kółko. Prawy górny róg: lista run alfabetycznie z ikonkami,
    /// aktywna runa oznaczona ▶.
    /// </summary>
    internal static class MagiaBookSwitchHud
    {
        private static GameObject s_root;
        private static TextMeshProUGUI s_title, s_list;
        private static CanvasGroup s_cg;
        private static RectTransform s_group;
        private static bool s_font;
        /// <summary>
        /// Byte value of the rune the list was last built for; -1 forces a rebuild on the next
        /// Show.
        /// </summary>
        private static int s_last = -1;
        private static readonly List<RawImage> s_icons = new List<RawImage>();
        private const float IconSize = 22f;

        public static void Show(MagiaRuneId active)
        {
            Ensure();
            if (s_root == null) return;
            if (!s_root.activeSelf) s_root.SetActive(true);
            if ((byte)active != s_last || s_list == null || string.IsNullOrEmpty(s_list.text))
            {
                s_last = (byte)active;
                Rebuild(active);
            }
            // Unscaled time keeps the fade running when the time scale is zero; at 10 per second a
            // full fade-in takes 0.1 s of calls.
            if (s_cg != null) s_cg.alpha = Mathf.MoveTowards(s_cg.alpha, 1f, Time.unscaledDeltaTime * 10f);
            ApplyFont();
        }

        /// <summary>Natychmiast, bez wygaszania.</summary>
        internal static void HideNow()
        {
            if (s_cg != null) s_cg.alpha = 0f;
            if (s_root != null) s_root.SetActive(false);
            s_last = -1;
        }

        public static void Hide()
        {
            if (s_root == null || !s_root.activeSelf) return;
            if (s_cg != null)
            {
                // Each call moves alpha toward 0 at 12 per second, so from 1 the panel deactivates
                // after about 0.08 s of continued calls; one call only dims it.
                s_cg.alpha = Mathf.MoveTowards(s_cg.alpha, 0f, Time.unscaledDeltaTime * 12f);
                if (s_cg.alpha > 0.02f) return;
            }
            s_root.SetActive(false);
            s_last = -1;
        }

        private static void Rebuild(MagiaRuneId active)
        {
            if (s_title != null) s_title.text = MagiaLang.Tr("<color=#e8c96a>◆</color>  <b>Wybór runy</b>  <color=#888888>lewy Alt + kółko</color>");
            StringBuilder sb = new StringBuilder();
            foreach (MagiaRuneId id in MagiaBookExtras.AlphaOrder())
            {
                int lv = MagiaBookState.GetUnlock(id);
                string name = MagiaBookAccess.DisplayNameMeaning(id);
                // A locked rune (level below 1) is never marked active, even when it is the passed
                // id.
                bool isActive = id == active && lv >= 1;
                if (lv < 1) sb.AppendLine("<color=#555555>  " + name + "  —</color>");
                else if (isActive) sb.AppendLine("<color=#FFE08A><b>▶ " + name + "  L" + lv + "</b></color>");
                else sb.AppendLine("<color=#D8CCB4>  " + name + "  L" + lv + "</color>");
            }
            // TrimEnd drops the final line break so no empty line follows the last rune.
            if (s_list != null) s_list.text = MagiaLang.Tr(sb.ToString().TrimEnd());
            FitFrame();
            LayIcons(active);
        }

        /// <summary>Ikona runy obok każdej linii listy.</summary>
        private static void LayIcons(MagiaRuneId active)
        {
            if (s_list == null) return;
            MagiaRuneId[] ids = MagiaBookExtras.AlphaOrder();
            // Forces TMP to lay out the new text now so textInfo holds current line metrics.
            s_list.ForceMeshUpdate();
            TMP_TextInfo info = s_list.textInfo;
            while (s_icons.Count < ids.Length)
            {
                GameObject go = new GameObject("Ikona" + s_icons.Count, typeof(RectTransform));
                go.transform.SetParent(s_list.transform, false);
                RawImage ri = go.AddComponent<RawImage>();
                ri.raycastTarget = false;
                RectTransform rt = (RectTransform)go.transform;
                // Icons are anchored at the list's pivot, its top-right corner, so the positions
                // below are relative to the text's right edge.
                rt.anchorMin = rt.anchorMax = s_list.rectTransform.pivot;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(IconSize, IconSize);
                s_icons.Add(ri);
            }
            for (int i = 0; i < s_icons.Count; i++)
            {
                RawImage ri = s_icons[i];
                if (ri == null) continue;
                // Icon i sits beside text line i; extra icons and lines beyond the rune count are
                // left hidden.
                bool use = i < ids.Length && info != null && i < info.lineCount;
                ri.gameObject.SetActive(use);
                if (!use) continue;
                MagiaRuneId id = ids[i];
                TMP_LineInfo li = info.lineInfo[i];
                // Vertical middle of the line between its ascender and descender, as TMP's line
                // info reports them.
                float y = (li.ascender + li.descender) * 0.5f;
                RectTransform rt = (RectTransform)ri.transform;
                float s = Mathf.Clamp(li.ascender - li.descender, 14f, IconSize);
                rt.sizeDelta = new Vector2(s, s);
                // x = 17 centres the icon in the 34-unit gap between the list's right edge and the
                // group's edge.
                rt.anchoredPosition = new Vector2(17f, y);
                ri.texture = MagiaBookExtras.GetGlyph((byte)id);
                int lv = MagiaBookState.GetUnlock(id);
                // Grey and translucent for locked runes, warm gold for the active one, pale
                // parchment for the rest.
                ri.color = lv < 1 ? new Color(0.45f, 0.45f, 0.45f, 0.55f)
                         : (id == active ? new Color(1f, 0.88f, 0.54f, 1f) : new Color(0.85f, 0.78f, 0.62f, 0.9f));
            }
        }

        /// <summary>Rozmiar ramki za treścią: nazwy są zmienne, ramka musi obejmować całą listę.</summary>
        private static void FitFrame()
        {
            if (s_list == null || s_group == null) return;
            s_list.ForceMeshUpdate();
            // List height is the text's preferred height rounded up plus 10, at least 40.
            float h = Mathf.Ceil(s_list.preferredHeight) + 10f;
            if (h < 40f) h = 40f;
            RectTransform rt = s_list.rectTransform;
            rt.sizeDelta = new Vector2(286f, h);
            float total = 36f + h + 18f;                 // tytuł + lista + dół
            // Room between the group's top, 290 below the top of the 1080-unit reference height,
            // and a 16-unit bottom margin: 774 units.
            const float Budget = 1080f - 16f - 290f;     // od dołu do górnego kotwicowania
            // Example: a preferred height of 900 gives h = 910 and a total of 964, above 774, so
            // total becomes 774 and the list 720.
            if (total > Budget) { total = Budget; h = Mathf.Max(40f, total - 36f - 18f); rt.sizeDelta = new Vector2(286f, h); }
            s_group.sizeDelta = new Vector2(340f, total);
        }

        private static void ApplyFont()
        {
            if (s_title != null) s_title.fontSize = 18f;
            if (s_list != null) s_list.fontSize = 16f;
            // Font sizes are set again on every call; the font itself is applied only until the
            // title reports one.
            if (s_font || s_title == null) return;
            MagiaTmpFont.Apply(s_title, s_list);
            if (s_title.font != null) s_font = true;
            FitFrame();
            // Line metrics change once the font arrives, so the frame and icons are recomputed for
            // the last built rune.
            LayIcons((MagiaRuneId)(byte)Mathf.Max(0, s_last));
        }

        private static void Ensure()
        {
            if (s_root != null) return;
            if (!MagiaTmpFont.Ready) return;
            s_root = new GameObject("MagiaBook_SwitchHud");
            Object.DontDestroyOnLoad(s_root);
            Canvas c = s_root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above the status overlay's canvas, which uses 45.
            c.sortingOrder = 56;
            MagiaHudGate.RegisterOverlay(c);
            CanvasScaler cs = s_root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.matchWidthOrHeight = 1f;

            GameObject grp = new GameObject("Group", typeof(RectTransform));
            grp.transform.SetParent(s_root.transform, false);
            RectTransform grt = (RectTransform)grp.transform;
            s_group = grt;                                // FitFrame zna rzeczywistą wysokość — nie kompresuj tu
            grt.anchorMin = grt.anchorMax = new Vector2(1f, 1f);  // prawy górny róg
            grt.pivot = new Vector2(1f, 1f);
            grt.sizeDelta = new Vector2(340f, 120f);
            // Top-right corner, 12 units in from the right and 290 down; FitFrame later changes
            // the height downward from this top edge.
            grt.anchoredPosition = new Vector2(-12f, -290f);
            s_cg = grp.AddComponent<CanvasGroup>();
            // Starts fully transparent so the first Show fades in.
            s_cg.blocksRaycasts = false; s_cg.interactable = false; s_cg.alpha = 0f;

            GameObject bgo = new GameObject("Backdrop", typeof(RectTransform));
            bgo.transform.SetParent(grp.transform, false);
            RectTransform brt = (RectTransform)bgo.transform;
            brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
            // The backdrop stretches with the group and reaches 8 units past each edge, so it
            // follows FitFrame's sizes.
            brt.offsetMin = new Vector2(-8f, -8f); brt.offsetMax = new Vector2(8f, 8f);
            Image bg = bgo.AddComponent<Image>();
            bg.color = new Color(0.04f, 0.05f, 0.08f, 0.8f);
            bg.raycastTarget = false;

            s_title = MagiaTmpFont.CreateLabel(grp.transform, "Title", Vector2.zero, new Vector2(300f, 28f), 18f, TextAlignmentOptions.Center);
            s_list = MagiaTmpFont.CreateLabel(grp.transform, "List", Vector2.zero, new Vector2(316f, 80f), 16f, TextAlignmentOptions.Center);
            if (s_title != null)
            {
                RectTransform trt = s_title.rectTransform;
                trt.anchorMin = trt.anchorMax = new Vector2(1f, 1f); trt.pivot = new Vector2(1f, 1f);
                trt.anchoredPosition = new Vector2(-4f, -2f); trt.sizeDelta = new Vector2(300f, 28f);
                s_title.alignment = TextAlignmentOptions.TopRight; s_title.fontSize = 18f;
            }
            if (s_list != null)
            {
                RectTransform rrt = s_list.rectTransform;
                rrt.anchorMin = rrt.anchorMax = new Vector2(1f, 1f); rrt.pivot = new Vector2(1f, 1f);
                // Moved 34 units left to make room for the icons and 32 down to sit under the
                // 28-unit title placed 2 units from the top.
                rrt.anchoredPosition = new Vector2(-34f, -32f); rrt.sizeDelta = new Vector2(286f, 80f);
                s_list.alignment = TextAlignmentOptions.TopRight; s_list.fontSize = 16f; s_list.lineSpacing = 0f;
                s_list.overflowMode = TextOverflowModes.Overflow;        // FitFrame sam robi miejsce na nazwy
            }
            // If either label could not be created the overlay is discarded and s_root reset so a
            // later Ensure tries again.
            if (s_title == null || s_list == null) { Object.Destroy(s_root); s_root = null; return; }
            s_root.SetActive(false);
        }
    }
}
