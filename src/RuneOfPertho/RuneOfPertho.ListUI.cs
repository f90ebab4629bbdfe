/*
 * Draws the Pertho wheel HUD: a screen-space overlay below the screen centre with two text blocks.
 * One block holds the header of the selected mode; the other holds the grave rows, a respawn row
 * and a scroll hint. Show builds the canvas lazily, rebuilds the text only when one of its inputs
 * differs from the last call, and fades alpha up on each call. HideImmediate zeroes alpha and
 * deactivates the canvas. Mode 1 means the respawn row is selected; any other value shows the
 * grave header passed in.
 */
using System;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfPertho
{
    /// <summary>
    /// HUD Pertho: nagłówek zaznaczonego trybu oraz lista kółka (znaki śmierci i Odrodzenie)
    /// pod środkiem ekranu.
    /// </summary>
    internal class PerthoList
    {
        /// <summary>
        /// The -1 sentinels make the first Show always rebuild.
        /// </summary>
        private int _mode = -1, _poured = -1;
        internal void Show(int mode, bool bound, int poured, string graveHead, string graveRows)
        {
            Ensure();
            // Stays null until the shared font is ready, so Show draws nothing before then.
            if (_root == null) return;
            _root.SetActive(true);
            // v0.42.202: Pertho – Powrót do grobu (kółko wybiera znak śmierci z mapy)
            if (mode != _mode || bound != _bound || poured != _poured || graveHead != _graveHead || graveRows != _graveRows)
            {
                _mode = mode; _bound = bound; _poured = poured; _graveHead = graveHead; _graveRows = graveRows;
                Rebuild();
            }
            // Rises at 6 per second, so a fade from zero takes about 0.17 s.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);   // pojaw się ~0,17 s
            if (_cg != null) _cg.alpha = _alpha;
            ApplyFont();
        }
        internal void HideImmediate()
        {
            // Starting from zero makes the next Show fade in again.
            _alpha = 0f;   // następne pojawienie startuje od zera (bez „błysku”)
            if (_cg != null) _cg.alpha = 0f;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private GameObject _root;
        private TextMeshProUGUI _selected, _wheel;   // v0.42.202: dwa bloki (zaznaczony + koło)
        private CanvasGroup _cg;
        private bool _fontSet;
        private float _alpha;

        private bool _bound;
        private string _graveHead, _graveRows;   // Pertho – Powrót do grobu (v0.42.202)

        private void Rebuild()
        {
            bool odr = _mode == 1;
            // v0.42.202: Pertho – Powrót do grobu (kółko wybiera znak śmierci z mapy)
            string extra = "";
            // A bound return point takes precedence, and the poured amount appears only when it is
            // above zero.
            if (odr)
            {
                if (_bound) extra = "  <color=#B8FF7A>punkt powrotu gotowy</color>";
                else if (_poured > 0) extra = "  <color=#B8FF7A>" + _poured + "/700</color>";
            }
            // Outside respawn mode the header comes straight from the grave text built by
            // PerthoGrave.
            _selected.text = odr
                ? "<color=#C9A227>◆</color>  <b>Odrodzenie</b>" + extra
                : (_graveHead ?? "");
            string unit = PerthoState.FlowMode ? " Y" : " eitru";
            string rows = _graveRows ?? "";
            string orow = odr
                ? "<color=#FFE08A><b>▶ Odrodzenie</b>  " + Mathf.RoundToInt(700) + unit + "</color>"
                : "<color=#D8CCB4> Odrodzenie  " + Mathf.RoundToInt(700) + unit + "</color>";
            // The respawn row always sits below the grave rows, matching the extra index that
            // PerthoGrave.Scroll reserves for it.
            _wheel.text = rows + "\n" + orow + "\n<color=#777777><size=70%>kółko myszy – wybór</size></color>";
        }

        private void ApplyFont()
        {
            // Retried on every Show until the label actually has a font.
            if (_fontSet || _selected == null) return;
            MagiaTmpFont.Apply(_selected, _wheel);
            if (_selected.font != null) _fontSet = true;
        }

        private void Ensure()
        {
            if (_root != null) return;
            // Waits for the shared font, so no half-built canvas is created.
            if (!MagiaTmpFont.Ready) return;
            _root = new GameObject("Pertho_Lista");
            // Kept across scene loads so it is built only once.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 55;
            MagiaHudGate.RegisterOverlay(c);
            var s = _root.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by screen height only.
            s.matchWidthOrHeight = 1f;

            var go = new GameObject("Group", typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            var group = (RectTransform)go.transform;
            group.anchorMax = group.anchorMin = new Vector2(0.5f, 0.5f);
            group.pivot = new Vector2(0.5f, 0.5f);
            group.sizeDelta = new Vector2(460f, 250f);
            group.anchoredPosition = new Vector2(0f, -185f);

            _cg = go.AddComponent<CanvasGroup>();
            // Raycasts and interaction are disabled, so clicks pass through the list.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;

            _selected = MagiaTmpFont.CreateLabel(go.transform, "Selected",
                new Vector2(0f, 48f), new Vector2(440f, 32f), 18f, TextAlignmentOptions.Center);
            _wheel = MagiaTmpFont.CreateLabel(go.transform, "Wheel",
                new Vector2(0f, -63f), new Vector2(440f, 200f), 14f, TextAlignmentOptions.Center);
            // If either label fails, the root is destroyed and reset, so the next Ensure tries
            // again.
            if (_selected == null || _wheel == null) { UnityEngine.Object.Destroy(_root); _root = null; _selected = _wheel = null; return; }
            _wheel.alignment = TextAlignmentOptions.Top;   // lista od góry bloku
            // Starts hidden until Show activates it.
            _root.SetActive(false);
        }
    }
}
