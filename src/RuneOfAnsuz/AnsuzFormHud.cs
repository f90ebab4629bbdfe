/*
 * Shows a screen-space list of transformation forms with the selected one highlighted. It fades in
 * while Show is called every frame and fades out while Hide is. Ensure builds the canvas on the
 * first Show after the TMP font is ready; until then Show does nothing. The list text is rebuilt
 * only when the selected form or the shared MagiaUiRevision changes. Hide clears _shown when fully
 * hidden, so the next Show rebuilds.
 */
using System.Text;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfAnsuz
{
    /// <summary>Lista form przemiany z zaznaczoną wybraną formą.</summary>
    internal sealed class AnsuzFormHud
    {
        private static readonly string[] Names = AnsuzFormRules.Names;
        private GameObject _root;
        private TextMeshProUGUI _title, _list;
        private CanvasGroup _cg;
        /// <summary>
        /// -1 forces a rebuild on the first Show.
        /// </summary>
        private int _shown = -1, _revision = -1;

        internal void Show(int form)
        {
            Ensure();
            if (!_root) return;
            _root.SetActive(true);
            if (form != _shown || _revision != MagiaUiRevision.Value)
            {
                _revision = MagiaUiRevision.Value;
                _shown = form;
                var b = new StringBuilder();
                // Only the first four names are listed when the forms config is off.
                for (int i = 0; i < (AnsuzFormsConfig.On ? Names.Length : 4); i++)
                {
                    if (i == form) b.AppendLine("<color=#FFE08A><b>▶  " + Names[i] + "</b></color>"); else
                        b.AppendLine("<color=#D8CCB4>    " + Names[i] + "</color>");
                }
                _list.text = b.ToString().TrimEnd();
            }
            // Fading uses unscaled time, so it still runs when the time scale changes. From 0 the
            // fade-in takes 0.125 s and the fade-out from 1 takes 0.1 s.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 8f);
            _cg.alpha = _alpha;
            // Font application is retried on each Show until the title reports a font.
            if (!_fontSet && _title)
            {
                MagiaTmpFont.Apply(_title, _list);
                if (_title.font) _fontSet = true;
            }
        }

        private bool _fontSet;
        private float _alpha;
        internal void Hide()
        {
            // Before Ensure has built the canvas, Hide does nothing.
            if (_root == null) return;
            _alpha = Mathf.MoveTowards(_alpha, 0f, Time.unscaledDeltaTime * 10f);
            if (_cg != null) _cg.alpha = _alpha;
            if (_alpha <= 0.01f && _root.activeSelf) { _root.SetActive(false); _shown = -1; }
        }

        private void Ensure()
        {
            if (_root) return;
            if (!MagiaTmpFont.Ready) return; // spróbujemy ponownie, gdy czcionka się załaduje
            _root = new GameObject("AnsuzFormHud");
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 55 draws above overlay canvases with a lower order.
            canvas.sortingOrder = 55;
            MagiaHudGate.RegisterOverlay(canvas);
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by screen height only.
            scaler.matchWidthOrHeight = 1f;

            var g = new GameObject("Group", typeof(RectTransform));
            g.transform.SetParent(_root.transform, false);
            var grt = (RectTransform)g.transform;
            grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0.5f);
            grt.pivot = new Vector2(0.5f, 0.5f);
            grt.sizeDelta = new Vector2(320, 210);
            // Places the group 275 reference pixels right of and 150 below the screen centre.
            grt.anchoredPosition = new Vector2(275f, -150f);
            _cg = g.AddComponent<CanvasGroup>();
            // The group never takes mouse input.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;
            _title = MagiaTmpFont.CreateLabel(g.transform, "Title", new Vector2(0, 92), new Vector2(310, 24), 14, TextAlignmentOptions.Center);
            _list = MagiaTmpFont.CreateLabel(g.transform, "List", new Vector2(0, -14), new Vector2(310, 180), 14, TextAlignmentOptions.Center);
            if (_title == null || _list == null)
            {
                // Nie przypinaj nieużywanego paska; spróbuj ponownie po załadowaniu TMP.
                Object.Destroy(_root); _root = null; return;
            }
            _title.alignment = TextAlignmentOptions.Center;
            _list.alignment = TextAlignmentOptions.TopLeft;
            _title.text = "<color=#C8B8FF>Przemiana</color> · kółko: wybór";
            // Starts hidden; Show activates it right after Ensure returns.
            _root.SetActive(false);
        }
    }
}
