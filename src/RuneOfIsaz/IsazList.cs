/*
 * Shows an on-screen list of the rune's four modes: a header line with the chosen mode plus extra
 * text, and below it every mode with the current one marked. The canvas is built lazily on a Show
 * call once the shared font is ready. Text is rebuilt only when the mode or the extra text
 * changes. Each Show call moves the panel toward full opacity, so repeated calls fade it in.
 * HideImmediate drops the panel to zero opacity and deactivates it at once.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;

namespace RuneOfIsaz;

/// <summary>
/// Ekranowa lista trybów runy poniżej środka ekranu: wybrany tryb „<c>◆ Nazwa</c>”,
/// a pod nim wszystkie cztery tryby z zaznaczeniem bieżącego.
/// Panel nie przejmuje kliknięć ani przewijania.
/// </summary>
internal class IsazList
{
    private GameObject _root;
    private TextMeshProUGUI _selected, _wheel;
    private CanvasGroup _cg;
    private bool _fontSet;

    /// <summary>
    /// A value of -1 means nothing has been drawn yet, so the first Show with a mode from 0 to 3
    /// always rebuilds.
    /// </summary>
    private int _mode = -1;
    private string _extra = "";
    private float _alpha;

    internal void Show(int mode, string extra)
    {
        Ensure();
        if (_root == null) return;
        _root.SetActive(true);

        // Null extra text is turned into an empty string, so the change check compares like with
        // like.
        extra ??= "";
        if (mode != _mode || extra != _extra) { _mode = mode; _extra = extra; Rebuild(); }

        // The fade moves at 6 per unscaled second, so from 0 the panel reaches full opacity after
        // about 1/6 s of calls, even when the game's time scale is paused.
        _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
        if (_cg != null) _cg.alpha = _alpha;
        ApplyFont();
    }

    internal void HideImmediate()
    {
        _alpha = 0f;
        if (_cg != null) _cg.alpha = 0f;
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    static readonly string[] Names = { "Wiązka", "Rzeźbienie", "Wygładzanie", "Dokładanie" };

    void Rebuild()
    {
        // An out-of-range mode or missing labels keep the previous text in place.
        if (modeBad()) return;

        _selected.text = "<color=#C9A227>◆</color>  <b>" + Names[_mode] + "</b>" + _extra;

        var sb = new StringBuilder();
        for (int i = 0; i < Names.Length; i++)
        {
            if (i == _mode) sb.AppendLine("<color=#FFE08A><b>▶ " + Names[i] + "</b></color>");
            else sb.AppendLine("<color=#D8CCB4> " + Names[i] + "</color>");
        }
        sb.Append("<color=#777777><size=70%>kółko myszy – wybór</size></color>");
        _wheel.text = sb.ToString().TrimEnd();
    }

    bool modeBad() => _mode < 0 || _mode >= Names.Length || _selected == null || _wheel == null;

    void ApplyFont()
    {
        // The font is applied again on each call until the header actually has a font; after that
        // the step is skipped.
        if (_fontSet || _selected == null) return;
        MagiaRuniczna.MagiaTmpFont.Apply(_selected, _wheel);
        if (_selected.font != null) _fontSet = true;
    }

    void Ensure()
    {
        if (_root != null) return;
        if (!MagiaRuniczna.MagiaTmpFont.Ready) return; // font jeszcze nie gotowy – spróbujemy następnej klatki
        _root = new GameObject("Isaz_Lista");
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 55;
        MagiaRuniczna.MagiaHudGate.RegisterOverlay(canvas);
        var scaler = _root.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 1f; // skalowanie według wysokości ekranu

        // A centered 460×220 group holds both labels at 1920×1080 reference scale, so the layout
        // grows with screen height.
        var go = new GameObject("Group", typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        var rt = go.transform as RectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(460f, 220f); // wystarczająco dla najszerszych wierszy
        rt.anchoredPosition = new Vector2(0f, -185f); // poniżej środka ekranu

        _cg = go.AddComponent<CanvasGroup>();
        _cg.blocksRaycasts = false; // nigdy nie przejmuje kliknięć/przewijania
        _cg.interactable = false;

        _selected = MagiaRuniczna.MagiaTmpFont.CreateLabel(go.transform, "Selected", new Vector2(0, 78), new Vector2(440, 32), 18f, TextAlignmentOptions.Center);
        _wheel = MagiaRuniczna.MagiaTmpFont.CreateLabel(go.transform, "Wheel", new Vector2(0, -16), new Vector2(440, 160), 14f, TextAlignmentOptions.Center);
        if (_selected == null || _wheel == null) // etykiety nie powstały → usuwamy cały canvas
        {
            UnityEngine.Object.Destroy(_root);
            _root = null; _selected = _wheel = null;
            return;
        }
        // The mode list is top-aligned in its 160-high box, so its lines run downward from just
        // under the header.
        _wheel.alignment = TextAlignmentOptions.Top;
        // The canvas starts inactive; only Show turns it on.
        _root.SetActive(false);
    }
}
