/*
 * Builds a screen-space overlay on demand that shows which of the two Pertho options is selected,
 * an optional status suffix, and a two-line list with the selected entry highlighted. Show is
 * meant to be called on every frame the list should be visible. It builds the UI once the shared
 * font is ready, rebuilds the text only when one of its five inputs changes, and fades the group
 * in. HideImmediate zeroes the fade and deactivates the root, so the next Show fades in from
 * transparent again.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfPertho
{
    /// <summary>Lista wyboru Pertho: Reanimacja (150) / Odrodzenie (700).</summary>
    internal sealed class PerthoList
    {
        private GameObject _root; private TextMeshProUGUI _selected, _wheel; private CanvasGroup _cg;
        /// <summary>
        /// _mode and _poured start at -1, so the first Show always differs from the cached state
        /// and triggers Rebuild.
        /// </summary>
        private bool _fontSet; private float _alpha; private bool _ready, _bound, _rescue; private int _mode = -1, _poured = -1;

        internal void Show(int mode, bool ready, bool bound, int poured, bool rescue)
        {
            Ensure();
            // Ensure leaves _root null while the font is not ready or after label creation fails,
            // so Show does nothing and retries on the next call.
            if (_root == null) return;
            _root.SetActive(true);
            if (mode != _mode || ready != _ready || bound != _bound || poured != _poured || rescue != _rescue)
            {
                _mode = mode; _ready = ready; _bound = bound; _poured = poured; _rescue = rescue; Rebuild();
            }
            // The fade uses unscaled time at 6 per second, so a full fade-in from 0 takes about
            // 1/6 s and still runs when the time scale is zero.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            if (_cg != null) _cg.alpha = _alpha;
            ApplyFont();
        }

        internal void HideImmediate()
        {
            _alpha = 0f; if (_cg != null) _cg.alpha = 0f; if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private void Rebuild()
        {
            bool neo = _mode == 1;
            string sel = neo ? "Odrodzenie" : "Reanimacja";
            string extra = "";
            // Only the first matching branch adds a suffix. In mode 0, rescue outranks ready; in
            // mode 1, bound outranks the poured count, which shows only above zero, e.g. 350 gives
            // "350/700".
            if (!neo && _rescue) extra = "  <color=#B8FF7A>ratunek trwa</color>";
            else if (!neo && _ready) extra = "  <color=#B8FF7A>gotowa</color>";
            else if (neo && _bound) extra = "  <color=#B8FF7A>punkt powrotu gotowy</color>";
            else if (neo && _poured > 0) extra = "  <color=#B8FF7A>" + _poured + "/700</color>";
            _selected.text = "<color=#C9A227>◆</color>  <b>" + sel + "</b>" + extra;

            string r = PerthoState.FlowMode ? " Y" : " eitru";
            string lineExp = neo ? "<color=#D8CCB4> Reanimacja  150" + r + "</color>" : "<color=#FFE08A><b>▶ Reanimacja</b>  150" + r + "</color>";
            string lineRes = neo ? "<color=#FFE08A><b>▶ Odrodzenie</b>  700" + r + "</color>" : "<color=#D8CCB4> Odrodzenie  700" + r + "</color>";
            _wheel.text = lineExp + "\n" + lineRes + "\n<color=#777777><size=70%>kółko myszy – wybór</size></color>";
        }

        private void ApplyFont()
        {
            // Show retries the font assignment on every call until _selected actually has a font,
            // then stops.
            if (_fontSet || _selected == null) return;
            MagiaRuniczna.MagiaTmpFont.Apply(new TMP_Text[] { _selected, _wheel });
            if (_selected.font != null) _fontSet = true;
        }

        private void Ensure()
        {
            if (_root != null) return;
            if (!MagiaRuniczna.MagiaTmpFont.Ready) return;                 // font nie gotów ⇒ nie buduj
            // DontDestroyOnLoad keeps the overlay alive across scene loads, so it is built once
            // rather than once per scene.
            _root = new GameObject("Pertho_Lista"); UnityEngine.Object.DontDestroyOnLoad(_root);
            var c = _root.AddComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 55;
            MagiaRuniczna.MagiaHudGate.RegisterOverlay(c);
            var sc = _root.AddComponent<CanvasScaler>(); sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A match value of 1 scales by screen height only, against 1080 reference pixels.
            sc.referenceResolution = new Vector2(1920f, 1080f); sc.matchWidthOrHeight = 1f;

            var groupGo = new GameObject("Group", typeof(RectTransform));
            groupGo.transform.SetParent(_root.transform, false);
            var g = (RectTransform)groupGo.transform;
            Vector2 half = new Vector2(0.5f, 0.5f);
            g.anchorMin = half; g.anchorMax = half; g.pivot = new Vector2(0.5f, 0.5f);
            g.sizeDelta = new Vector2(460f, 160f);
            // The group is centred, 185 reference units below the middle of the screen.
            g.anchoredPosition = new Vector2(0f, -185f);
            // The list never captures mouse clicks or other raycasts.
            _cg = groupGo.AddComponent<CanvasGroup>(); _cg.blocksRaycasts = false; _cg.interactable = false;

            _selected = MagiaRuniczna.MagiaTmpFont.CreateLabel(groupGo.transform, "Selected", new Vector2(0f, 48f), new Vector2(440f, 32f), 18f, TextAlignmentOptions.Center);
            _wheel = MagiaRuniczna.MagiaTmpFont.CreateLabel(groupGo.transform, "Wheel", new Vector2(0f, -18f), new Vector2(440f, 110f), 14f, TextAlignmentOptions.Center);
            // If either label fails, the whole root is destroyed and nulled so the next Ensure
            // starts again from scratch.
            if (_selected == null || _wheel == null) { UnityEngine.Object.Destroy(_root); _root = null; _selected = _wheel = null; return; }
            _wheel.alignment = TextAlignmentOptions.Top;
            // The root starts hidden, and Show activates it.
            _root.SetActive(false);
        }
    }
}
