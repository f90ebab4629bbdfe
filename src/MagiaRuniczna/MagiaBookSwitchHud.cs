/*
 * Draws a top-right overlay panel that lists every rune from MagiaBookExtras.AlphaOrder with its
 * unlock level and a glyph per row, highlighting the active unlocked rune. Show builds the canvas
 * lazily and rebuilds the text only when the active rune changed or the list is empty. Each Show
 * or Hide call moves the CanvasGroup alpha one frame-scaled step, so fading needs repeated calls,
 * while HideNow snaps the panel off. A rebuild writes the rich-text list, sizes the list and frame
 * to it in FitFrame, then places one RawImage per text line in LayIcons. s_last is reset to -1 by
 * both hides, forcing a rebuild on the next Show.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rune picker panel in the top-right corner: every rune in alphabetical order with its
    /// unlock level and glyph, the active rune highlighted; the frame grows with the list.
    /// </summary>
    internal static class MagiaBookSwitchHud
    {
        private static GameObject s_root;
        private static TextMeshProUGUI s_title;
        private static TextMeshProUGUI s_list;
        private static CanvasGroup s_cg;
        private static RectTransform s_group;
        private static bool s_font;
        /// <summary>
        /// Byte value of the rune last rendered, or -1 when nothing is rendered; Show compares
        /// against it to skip rebuilding.
        /// </summary>
        private static int s_last = -1;
        /// <summary>
        /// Icon pool, grown in LayIcons and never shrunk; entry i belongs to text line i of the
        /// list.
        /// </summary>
        private static readonly List<RawImage> s_icons = new List<RawImage>();
        private const float IconSize = 22f;

        public static void Show(MagiaRuneId active)
        {
            Ensure();
            if (s_root == null)
            {
                return;
            }

            if (!s_root.activeSelf)
            {
                s_root.SetActive(true);
            }

            // A list that is missing or empty is rebuilt even when the same rune is passed again.
            if ((byte)active != s_last || s_list == null || string.IsNullOrEmpty(s_list.text))
            {
                s_last = (byte)active;
                Rebuild(active);
            }

            if (s_cg != null)
            {
                // Unscaled time keeps the fade running when the time scale is zero; at 10 per
                // second, going from 0 to 1 takes about 0.1 s of calls.
                s_cg.alpha = Mathf.MoveTowards(s_cg.alpha, 1f, Time.unscaledDeltaTime * 10f);
            }

            ApplyFont();
        }

        internal static void HideNow()
        {
            if (s_cg != null) s_cg.alpha = 0f;
            if (s_root != null) s_root.SetActive(false);
            // Forces the next Show to rebuild.
            s_last = -1;
        }

        /// <summary>Fades toward zero and deactivates when gone — no snap-hide while alt may drag.</summary>
        public static void Hide()
        {
            if (s_root == null || !s_root.activeSelf)
            {
                return;
            }

            if (s_cg != null)
            {
                // At 12 per second, fading from 1 takes about 0.08 s of calls; each call returns
                // early until alpha drops to 0.02 or below.
                s_cg.alpha = Mathf.MoveTowards(s_cg.alpha, 0f, Time.unscaledDeltaTime * 12f);
                if (s_cg.alpha > 0.02f)
                {
                    return;
                }
            }

            s_root.SetActive(false);
            // Forces the next Show to rebuild.
            s_last = -1;
        }

        private static void Rebuild(MagiaRuneId active)
        {
            if (s_title != null)
            {
                s_title.text = MagiaLang.Tr(
                    "<color=#e8c96a>◆</color>  <b>Wybór runy</b>  <color=#888888>lewy Alt + kółko</color>");
            }

            // One line per rune in alphabetical order, so text line i matches order[i], which
            // LayIcons relies on.
            StringBuilder list = new StringBuilder();
            foreach (MagiaRuneId id in MagiaBookExtras.AlphaOrder())
            {
                int lv = MagiaBookState.GetUnlock(id);
                string label = MagiaBookAccess.DisplayNameMeaning(id);
                // A locked rune, with level below 1, is never highlighted even when passed as
                // active.
                bool isActive = (id == active) && lv >= 1;
                if (lv < 1)
                {
                    // Locked rows are greyed and show a dash in place of a level.
                    list.AppendLine("<color=#555555>  " + label + "  —</color>");
                }
                else if (isActive)
                {
                    list.AppendLine(
                        "<color=#FFE08A><b>▶ " + label + "  L" + lv + "</b></color>");
                }
                else
                {
                    list.AppendLine("<color=#D8CCB4>  " + label + "  L" + lv + "</color>");
                }
            }

            if (s_list != null)
            {
                // TrimEnd drops the last newline so that no empty trailing line is laid out.
                s_list.text = MagiaLang.Tr(list.ToString().TrimEnd());
            }

            FitFrame();
            LayIcons(active);
        }

        /// <summary>Align a glyph RawImage per text line (locked rows included), right of each row.</summary>
        private static void LayIcons(MagiaRuneId active)
        {
            if (s_list == null)
            {
                return;
            }

            MagiaRuneId[] order = MagiaBookExtras.AlphaOrder();
            // Forcing a mesh update fills textInfo with current line metrics before they are read.
            s_list.ForceMeshUpdate();
            TMP_TextInfo info = s_list.textInfo;
            while (s_icons.Count < order.Length)
            {
                GameObject io = new GameObject("Ikona" + s_icons.Count, typeof(RectTransform));
                io.transform.SetParent(s_list.transform, false);
                RawImage ri = io.AddComponent<RawImage>();
                ri.raycastTarget = false;
                RectTransform rt = (RectTransform)io.transform;
                // Anchoring at the list's pivot makes anchoredPosition match the text's local
                // coordinates, the space in which TMP reports line ascender and descender.
                rt.anchorMin = rt.anchorMax = s_list.rectTransform.pivot;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(IconSize, IconSize);
                s_icons.Add(ri);
            }

            for (int i = 0; i < s_icons.Count; i++)
            {
                RawImage ri = s_icons[i];
                if (ri == null)
                {
                    continue;
                }

                // Pool entries past the rune count, or past the lines TMP actually laid out, are
                // deactivated.
                bool show = i < order.Length && info != null && i < info.lineCount;
                ri.gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }

                MagiaRuneId id = order[i];
                TMP_LineInfo line = info.lineInfo[i];
                // Vertical middle of the line; for example, ascender -2 and descender -24 give a
                // middle of -13 and a height of 22.
                float lineMid = (line.ascender + line.descender) * 0.5f;
                RectTransform rt = (RectTransform)ri.transform;
                // Icon size follows line height but stays between 14 and 22.
                float sz = Mathf.Clamp(line.ascender - line.descender, 14f, IconSize);
                rt.sizeDelta = new Vector2(sz, sz);
                // The list sits 34 units in from the frame's right edge, so x = 17 centres the
                // glyph in that strip.
                rt.anchoredPosition = new Vector2(17f, lineMid);
                ri.texture = MagiaBookExtras.GetGlyph((byte)id);
                int lv = MagiaBookState.GetUnlock(id);
                // Grey and translucent for locked runes, bright gold for the active one, muted
                // beige otherwise.
                ri.color = lv < 1
                    ? new Color(0.45f, 0.45f, 0.45f, 0.55f)
                    : id == active
                        ? new Color(1f, 0.88f, 0.54f, 1f)
                        : new Color(0.85f, 0.78f, 0.62f, 0.9f);
            }
        }

        /// <summary>Grows the list and the frame to the text height, capped so the panel stays on screen.</summary>
        private static void FitFrame()
        {
            if (s_list == null || s_group == null)
            {
                return;
            }

            s_list.ForceMeshUpdate();
            // Text height is rounded up and given 10 units of padding, with a floor of 40.
            float listH = Mathf.Ceil(s_list.preferredHeight) + 10f;
            if (listH < 40f)
            {
                listH = 40f;
            }

            RectTransform lr = s_list.rectTransform;
            lr.sizeDelta = new Vector2(286f, listH);
            // 36 covers the title area above the list (which starts 32 down) and 18 is the bottom
            // margin; a list of 200 gives a group of 254.
            float groupH = 36f + listH + 18f;
            // The group's top sits 290 below the canvas top, and 290 + 774 = 1064 stays inside the
            // 1080 reference height.
            float maxH = 774f;
            if (groupH > maxH)
            {
                groupH = maxH;
                // When capped the list gets 774 - 54 = 720 units, and Overflow mode lets the rest
                // of the text run past it.
                listH = Mathf.Max(40f, groupH - 36f - 18f);
                lr.sizeDelta = new Vector2(286f, listH);
            }

            s_group.sizeDelta = new Vector2(340f, groupH);
        }

        private static void ApplyFont()
        {
            if (s_title != null)
            {
                // Sizes are reassigned on every call, but the font asset is applied only once.
                s_title.fontSize = 18;
            }

            if (s_list != null)
            {
                s_list.fontSize = 18;
            }

            if (s_font || s_title == null)
            {
                return;
            }

            MagiaTmpFont.Apply(s_title, s_list);
            // Done is marked only when a font was actually assigned, so a failed Apply is retried
            // on the next Show.
            if (s_title.font != null)
            {
                s_font = true;
            }

            // New font metrics change line heights, so the frame and icons are recomputed; an
            // s_last of -1 is clamped to rune value 0.
            FitFrame();
            LayIcons((MagiaRuneId)(byte)Mathf.Max(0, s_last));
        }

        private static void Ensure()
        {
            if (s_root != null)
            {
                return;
            }

            if (!MagiaTmpFont.Ready)
            {
                return;
            }

            s_root = new GameObject("MagiaBook_SwitchHud");
            Object.DontDestroyOnLoad(s_root);
            Canvas canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 56 draws the picker above the status HUD's 45.
            canvas.sortingOrder = 56;
            MagiaHudGate.RegisterOverlay(canvas);
            CanvasScaler scaler = s_root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            GameObject g = new GameObject("Group", typeof(RectTransform));
            g.transform.SetParent(s_root.transform, false);
            RectTransform gr = (RectTransform)g.transform;
            s_group = gr;
            gr.anchorMin = gr.anchorMax = new Vector2(1f, 1f);
            gr.pivot = new Vector2(1f, 1f);
            gr.sizeDelta = new Vector2(340f, 120f);
            // Pinned to the top-right corner, 12 units in from the right and 290 down.
            gr.anchoredPosition = new Vector2(-12f, -290f);
            s_cg = g.AddComponent<CanvasGroup>();
            s_cg.blocksRaycasts = false;
            s_cg.interactable = false;
            // Starts transparent so that Show fades it in.
            s_cg.alpha = 0f;

            GameObject wrap = new GameObject("Backdrop", typeof(RectTransform));
            wrap.transform.SetParent(g.transform, false);
            RectTransform wrapRt = (RectTransform)wrap.transform;
            wrapRt.anchorMin = Vector2.zero;
            wrapRt.anchorMax = Vector2.one;
            // The backdrop extends 8 units past the group on every side.
            wrapRt.offsetMin = new Vector2(-8f, -8f);
            wrapRt.offsetMax = new Vector2(8f, 8f);
            Image bg = wrap.AddComponent<Image>();
            bg.color = new Color(0.04f, 0.05f, 0.08f, 0.8f);
            bg.raycastTarget = false;

            s_title = MagiaTmpFont.CreateLabel(
                g.transform, "Title", Vector2.zero, new Vector2(300f, 28f), 18f, TextAlignmentOptions.Center);
            s_list = MagiaTmpFont.CreateLabel(
                g.transform, "List", Vector2.zero, new Vector2(316f, 80f), 18f, TextAlignmentOptions.Center);

            if (s_title != null)
            {
                RectTransform tr = s_title.rectTransform;
                tr.anchorMin = tr.anchorMax = new Vector2(1f, 1f);
                tr.pivot = new Vector2(1f, 1f);
                tr.anchoredPosition = new Vector2(-4f, -2f);
                tr.sizeDelta = new Vector2(300f, 28f);
                s_title.alignment = TextAlignmentOptions.TopRight;
                s_title.fontSize = 18;
            }

            if (s_list != null)
            {
                RectTransform lr = s_list.rectTransform;
                lr.anchorMin = lr.anchorMax = new Vector2(1f, 1f);
                lr.pivot = new Vector2(1f, 1f);
                // Leaves the title row above and the 34-unit icon strip to the right.
                lr.anchoredPosition = new Vector2(-34f, -32f);
                lr.sizeDelta = new Vector2(286f, 80f);
                s_list.alignment = TextAlignmentOptions.TopRight;
                s_list.fontSize = 18;
                s_list.lineSpacing = 0f;
                s_list.overflowMode = TextOverflowModes.Overflow;
            }

            // Both labels are required; otherwise the root is torn down so the next Ensure
            // retries.
            if (s_title == null || s_list == null)
            {
                Object.Destroy(s_root);
                s_root = null;
                return;
            }

            // Built inactive; Show activates it.
            s_root.SetActive(false);
        }
    }
}
