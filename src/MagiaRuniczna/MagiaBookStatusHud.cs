/*
 * Lazily builds a screen-space overlay with two centred text lines near the bottom edge: a main
 * status label written by Set and a smaller charges line written by SetCharges. Ensure builds
 * nothing until the shared TMP font reports ready. Calls made before then have no visible effect,
 * but SetCharges still records its text in LastCharges. Both setters translate through
 * MagiaLang.Tr and assign only when the text changed. Set is the only call that activates the root
 * and applies the font; Hide and Visible act on the whole root, so hiding also hides the charges
 * line.
 */
using TMPro;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Bottom-centre HUD line showing the currently selected rune's name.
    /// </summary>
    internal static class MagiaBookStatusHud
    {
        /// <summary>
        /// Raw, untranslated text from the last SetCharges call, kept even when the HUD could not
        /// be built yet.
        /// </summary>
        internal static string LastCharges = "";

        /// <summary>
        /// Bottom offset of the charges line in reference units; it sits between the canvas bottom
        /// and the status label, which starts at 118.
        /// </summary>
        public const float ChargesY = 96f;

        public static void SetCharges(string richText)
        {
            // Null is treated as empty, which hides the charges line further down.
            string r = richText ?? "";
            LastCharges = r;
            Ensure();
            // s_charges stays null while the font is not ready or when its label could not be
            // added; the text then lives only in LastCharges.
            if (s_charges == null)
            {
                return;
            }

            string u = MagiaLang.Tr(r);
            if (s_charges.text != u)
            {
                s_charges.text = u;
            }

            // Empty text deactivates only the charges object. It is drawn only while the root is
            // active, and SetCharges never activates the root, so nothing appears until Set has
            // been called.
            bool wantOn = r.Length > 0;
            if (s_charges.gameObject.activeSelf != wantOn)
            {
                s_charges.gameObject.SetActive(wantOn);
            }
        }
        private static GameObject s_root;
        private static TextMeshProUGUI s_label;
        private static TextMeshProUGUI s_charges;
        /// <summary>
        /// Set once a font is actually assigned; until then ApplyFont retries on every Set.
        /// </summary>
        private static bool s_font;

        public static void Set(string richText)
        {
            Ensure();
            if (s_root == null)
            {
                return;
            }

            // Ensure creates the root inactive, so this is where the HUD first becomes visible.
            if (!s_root.activeSelf)
            {
                s_root.SetActive(true);
            }

            ApplyFont();
            if (s_label != null)
            {
                string u = MagiaLang.Tr(richText ?? "");
                if (s_label.text != u)
                {
                    s_label.text = u;
                }
            }
        }

        public static void Hide()
        {
            if (s_root != null && s_root.activeSelf)
            {
                s_root.SetActive(false);
            }
        }

        internal static bool Visible
        {
            get { return s_root != null && s_root.activeSelf; }
        }

        private static void ApplyFont()
        {
            if (s_font || s_label == null)
            {
                return;
            }

            MagiaTmpFont.Apply(s_label);
            if (s_charges != null)
            {
                MagiaTmpFont.Apply(s_charges);
            }

            // Only a label that ended up with a font marks the work done, so a failed Apply is
            // retried on the next Set.
            if (s_label.font != null)
            {
                s_font = true;
            }
        }

        private static void Ensure()
        {
            if (s_root != null)
            {
                return;
            }

            // s_root stays null here, so every later call retries construction until the font is
            // ready.
            if (!MagiaTmpFont.Ready)
            {
                return;
            }

            s_root = new GameObject("MagiaBook_StatusHud");
            Object.DontDestroyOnLoad(s_root);
            Canvas canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 45 draws this canvas beneath the rune picker, which uses 56.
            canvas.sortingOrder = 45;
            MagiaHudGate.RegisterOverlay(canvas);
            UnityEngine.UI.CanvasScaler scaler = s_root.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales by height only, so on a 2160-pixel-high screen every
            // offset and size below doubles.
            scaler.matchWidthOrHeight = 1f;

            GameObject go = new GameObject("Status", typeof(RectTransform));
            go.transform.SetParent(s_root.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            // Bottom centre — moved up slightly from actionbar area.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(980f, 36f);
            // Bottom pivot plus this offset puts the 36-unit-high label's bottom edge 118 units
            // above the screen bottom.
            rt.anchoredPosition = new Vector2(0f, 118f);
            CanvasGroup cg = go.AddComponent<CanvasGroup>();
            // The CanvasGroup keeps the whole line from catching clicks.
            cg.blocksRaycasts = false;
            cg.interactable = false;

            s_label = MagiaTmpFont.Add(go);
            // Without the main label the root is destroyed and nulled, so the next Ensure rebuilds
            // from scratch.
            if (s_label == null)
            {
                Object.Destroy(s_root);
                s_root = null;
                return;
            }

            s_label.fontSize = 18f;
            s_label.alignment = TextAlignmentOptions.Center;
            s_label.textWrappingMode = TextWrappingModes.NoWrap;
            s_label.overflowMode = TextOverflowModes.Overflow;
            s_label.raycastTarget = false;
            s_label.richText = true;
            s_label.color = new Color(1f, 0.93f, 0.72f, 1f);
            s_label.text = "";

            GameObject ch = new GameObject("Ladunki", typeof(RectTransform));
            ch.transform.SetParent(s_root.transform, false);
            RectTransform rc = (RectTransform)ch.transform;
            rc.anchorMin = rc.anchorMax = new Vector2(0.5f, 0f);
            rc.pivot = new Vector2(0.5f, 0f);
            rc.sizeDelta = new Vector2(600f, 22f);
            rc.anchoredPosition = new Vector2(0f, ChargesY);
            s_charges = MagiaTmpFont.Add(ch);
            // A missing charges label is tolerated; SetCharges then only records its text.
            if (s_charges != null)
            {
                s_charges.fontSize = 14f;
                s_charges.alignment = TextAlignmentOptions.Center;
                s_charges.textWrappingMode = TextWrappingModes.NoWrap;
                s_charges.overflowMode = TextOverflowModes.Overflow;
                s_charges.raycastTarget = false;
                s_charges.richText = true;
                s_charges.color = new Color(1f, 0.93f, 0.72f, 0.95f);
                s_charges.text = "";
                ch.SetActive(false);
            }

            s_root.SetActive(false);
        }
    }
}
