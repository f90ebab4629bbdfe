/*
 * Shows a two-line overlay at the bottom centre of the screen: the active rune's state line and,
 * under it, its charges. Ensure builds the canvas lazily on the first Set or SetCharges, but only
 * once the shared TMP font is ready; before that, calls only record LastCharges. Set activates the
 * root and applies the font, and Hide deactivates it. SetCharges toggles only the charges line,
 * which stays invisible while the root is inactive.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Linia stanu aktywnej runy z linią ładunków pod spodem; font z <see cref="MagiaTmpFont"/>.
    /// </summary>
    internal static class MagiaBookStatusHud
    {
        private static GameObject s_root;
        private static TextMeshProUGUI s_label;
        private static TextMeshProUGUI s_charges;
        private static bool s_font;
        /// <summary>
        /// Raw, untranslated text from the last SetCharges call, kept even when the overlay could
        /// not be built.
        /// </summary>
        internal static string LastCharges = "";

        public static void SetCharges(string richText)
        {
            string txt = richText ?? "";
            LastCharges = txt;
            Ensure();
            if (s_charges == null) return;
            string safe = MagiaLang.Tr(txt);
            if (s_charges.text != safe) s_charges.text = safe;
            // An empty string hides the charges line; any text shows it.
            bool want = txt.Length > 0;
            if (s_charges.gameObject.activeSelf != want) s_charges.gameObject.SetActive(want);
        }
        public static void Set(string richText)
        {
            Ensure();
            if (s_root == null) return;
            // Only Set activates the root; SetCharges never does.
            if (!s_root.activeSelf) s_root.SetActive(true);
            ApplyFont();
            if (s_label != null)
            {
                string safe = MagiaLang.Tr(richText ?? "");
                // Assigning only on change leaves the label untouched when the same text arrives
                // on repeated calls.
                if (s_label.text != safe) s_label.text = safe;
            }
        }

        public static void Hide()
        {
            if (s_root != null && s_root.activeSelf) s_root.SetActive(false);
        }

        internal static bool Visible { get { return s_root != null && s_root.activeSelf; } }

        private static void ApplyFont()
        {
            // Retried on every Set until the label reports a font, then latched; the charges label
            // gets its font only through this path.
            if (s_font || s_label == null) return;
            MagiaTmpFont.Apply(s_label);
            if (s_charges != null) MagiaTmpFont.Apply(s_charges);
            if (s_label.font != null) s_font = true;
        }

        private static void Ensure()
        {
            if (s_root != null) return;
            // Without the font nothing is built and s_root stays null, so a later call tries
            // again.
            if (!MagiaTmpFont.Ready) return;
            s_root = new GameObject("MagiaBook_StatusHud");
            Object.DontDestroyOnLoad(s_root);
            Canvas c = s_root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts below the rune picker's canvas, which uses 56.
            c.sortingOrder = 45;
            MagiaHudGate.RegisterOverlay(c);
            CanvasScaler cs = s_root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // Scales by screen height against the 1080 reference.
            cs.matchWidthOrHeight = 1f;

            GameObject go = new GameObject("Status", typeof(RectTransform));
            go.transform.SetParent(s_root.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(980f, 36f);
            // Bottom edge 118 units above the screen bottom; the 22-unit charges line placed at
            // ChargesY = 96 ends exactly there.
            rt.anchoredPosition = new Vector2(0f, 118f);
            CanvasGroup cg = go.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;

            s_label = MagiaTmpFont.Add(go);
            // Without a status label the whole overlay is discarded and s_root reset, so the next
            // Ensure builds it again.
            if (s_label == null) { Object.Destroy(s_root); s_root = null; return; }
            s_label.fontSize = 18f;
            s_label.alignment = TextAlignmentOptions.Center;
            s_label.textWrappingMode = TextWrappingModes.NoWrap;
            s_label.overflowMode = TextOverflowModes.Overflow;
            s_label.raycastTarget = false;
            s_label.richText = true;
            s_label.color = new Color(1f, 0.93f, 0.72f, 1f);
            s_label.text = "";

            // druga linia pod linią stanu: ładunki aktywnej runy
            GameObject gc = new GameObject("Ladunki", typeof(RectTransform));
            gc.transform.SetParent(s_root.transform, false);
            RectTransform rc = (RectTransform)gc.transform;
            rc.anchorMin = rc.anchorMax = new Vector2(0.5f, 0f);
            rc.pivot = new Vector2(0.5f, 0f);
            rc.sizeDelta = new Vector2(600f, 22f);
            rc.anchoredPosition = new Vector2(0f, ChargesY);
            s_charges = MagiaTmpFont.Add(gc);
            // A missing charges label is tolerated; SetCharges then returns early.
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
                gc.SetActive(false);
            }
            // Built hidden; the first Set shows it.
            s_root.SetActive(false);
        }

        public const float ChargesY = 96f;       // ładunki tuż pod linią stanu
    }
}
