/*
 * Draws a screen-centred overlay that lists the five names from MannazPlaceRules.Name and
 * highlights the selected one. Calling Show each frame fades the overlay in, and calling Hide each
 * frame fades it out. Ensure builds the canvas lazily, and only once MagiaTmpFont is Ready, so
 * Show does nothing until that succeeds. The text is rebuilt only when the selection or
 * MagiaUiRevision changes. The font is applied again on each Show until it takes.
 */
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfMannaz
{
    /// <summary>Overlay runy Mannaz – widać wszystkie 5 typów, aktywny wyróżniony.</summary>
    internal class MannazHud
    {
        GameObject _root; TextMeshProUGUI _selectedText; TextMeshProUGUI _listText;
        /// <summary>
        /// _last and _revision start at -1 so the first Show always rebuilds the text.
        /// </summary>
        CanvasGroup _cg; bool _fontSet; int _last = -1;
        int _revision = -1; float _alpha;

        public void Show(int selected)
        {
            Ensure();
            // Ensure can leave _root null when the font is not ready or label creation failed. The
            // next Show retries.
            if (_root == null) return;
            _root.SetActive(true);
            if (selected != _last || _revision != MagiaUiRevision.Value)
            {
                _revision = MagiaUiRevision.Value;
                _last = selected;
                Rebuild(selected);
            }
            // Uses unscaled time so the fade still runs when the time scale changes. At 6 per
            // second a full fade-in takes about 1/6 s, and Hide at 8 per second takes about 1/8 s.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            ApplyFont();
        }

        public void Hide()
        {
            if (_root == null) return;
            _alpha = Mathf.MoveTowards(_alpha, 0f, Time.unscaledDeltaTime * 8f);
            if (_cg != null) _cg.alpha = _alpha;
            // Deactivates only once alpha is nearly zero, so the fade-out is seen to its end.
            if (_alpha <= 0.01f && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>
        /// Skips the fade, for cases where the overlay must vanish at once.
        /// </summary>
        public void HideImmediate()
        {
            _alpha = 0f;
            if (_cg != null) _cg.alpha = 0f;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        void Rebuild(int selected)
        {
            _selectedText.text = "<color=#9EC8FF>Oznaczenie</color> <b>"
                + MannazPlaceRules.Name(selected) + "</b>";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 5; i++)
            {
                string name = MannazPlaceRules.Name(i);
                if (i == selected) sb.AppendLine("<color=#FFE08A><b>▶ " + name + "</b></color>");
                else sb.AppendLine("<color=#D8CCB4> " + name + "</color>");
            }
            // TrimEnd drops the newline left by the last AppendLine, so the list has no empty
            // bottom line.
            _listText.text = sb.ToString().TrimEnd();
        }

        void ApplyFont()
        {
            if (_fontSet || _selectedText == null) return;
            MagiaTmpFont.Apply(_selectedText, _listText);
            // _fontSet is set only after a font actually took, so Apply is retried on later calls
            // until it does.
            if (_selectedText.font != null) _fontSet = true;
        }

        void Ensure()
        {
            if (_root != null) return;
            if (!MagiaTmpFont.Ready) return;
            _root = new GameObject("Mannaz_TypeHud"); Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With match set to 1 the canvas scales by screen height against the 1080 reference,
            // so the layout keeps its size on wider screens.
            scaler.matchWidthOrHeight = 1f;

            var group = new GameObject("Group", typeof(RectTransform)); group.transform.SetParent(_root.transform, false);
            var rt = (RectTransform)group.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(460f, 220f); rt.anchoredPosition = new Vector2(0f, -185f);
            _cg = group.AddComponent<CanvasGroup>();
            // The group neither blocks raycasts nor takes input, so clicks pass through the
            // overlay.
            _cg.blocksRaycasts = false; _cg.interactable = false;

            _selectedText = MagiaTmpFont.CreateLabel(group.transform, "Selected",
                new Vector2(0, 70), new Vector2(440, 32), 18, TextAlignmentOptions.Center);
            _listText = MagiaTmpFont.CreateLabel(group.transform, "List",
                new Vector2(0, -10), new Vector2(440, 130), 14, TextAlignmentOptions.Center);
            // If either label fails, the whole root is destroyed and nulled so that a later Ensure
            // starts from scratch.
            if (_selectedText == null || _listText == null)
            { Object.Destroy(_root); _root = null; _selectedText = _listText = null; return; }
            _listText.alignment = TextAlignmentOptions.Top;
            // Built inactive. Show activates it.
            _root.SetActive(false);
        }
    }
}
