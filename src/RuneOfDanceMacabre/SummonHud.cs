/*
 * Draws a screen-space overlay below the screen centre that lists summon types, the selected
 * type's cost and a strip with the local player's summon reserve or burden. Ensure builds the UI
 * lazily, only once the TMP font is ready, so every public call copes with a missing root. Show
 * rebuilds the list only when the kind, level or shared UI revision changes. Tick keeps the strip
 * current each frame. Showing fades the CanvasGroup in, and Hide must be called repeatedly to
 * finish fading out.
 */
using System.Text;
using MagiaRuniczna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfDanceMacabre
{
    // ===================== HUD - lista przywołań =====================
    internal class SummonHud
    {
        /// <summary>
        /// If Ensure could not build yet, the call does nothing and the caller simply tries again
        /// on a later frame.
        /// </summary>
        public void Show(SummonKind kind, float reserve, int level)
        {
            Ensure();
            if (_root == null) return;
            _root.SetActive(true);

            // MagiaUiRevision changing elsewhere forces a full rebuild even when kind and level
            // are the same.
            if (kind != _lastKind || level != _lastLevel || _revision != MagiaUiRevision.Value)
            {
                _revision = MagiaUiRevision.Value;
                _lastKind = kind;
                _lastLevel = level;
                RebuildTexts(kind, reserve, level);
            }
            else
                _selectedText.text = MagiaEnergyLabels.E(SelectedLine(kind, reserve, level));
            RefreshReserveStrip();

            // Unscaled time keeps the fade running while the game is paused; from 0 it reaches
            // full opacity in about 1/6 s.
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            // Called on every show but returns early once a font has been applied.
            ApplyFont();
        }

        /// <summary>Wybór typu zwolniony poza trybem celu — HUD zostaje, ale bez kółka ani <c>◆</c>.</summary>
        public void ShowReserveOnly()
        {
            Ensure();
            if (_root == null) return;
            Player p = Player.m_localPlayer;
            if (p == null) { Hide(); return; }
            // With no local player or no live summons, the HUD fades out instead.
            if (DanceMinion.CountFor(p.GetPlayerID()) <= 0) { Hide(); return; }

            _root.SetActive(true);
            _selectedText.text = "";
            _wheelText.text = "";
            // The texts were cleared above, so this makes the next Show rebuild them.
            _lastKind = (SummonKind)(-1);
            RefreshReserveStrip();
            _alpha = Mathf.MoveTowards(_alpha, 1f, Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            ApplyFont();
        }

        public void Hide()
        {
            if (_root == null) return;
            // Each call moves alpha toward 0 at 8 per second; the root is deactivated once alpha
            // reaches 0.01 or below.
            _alpha = Mathf.MoveTowards(_alpha, 0f, Time.unscaledDeltaTime * 8f);
            if (_cg != null) _cg.alpha = _alpha;
            if (_alpha <= 0.01f && _root.activeSelf) _root.SetActive(false);
        }

        public void HideImmediate()
        {
            // Skips the fade, for cases where the HUD must vanish at once.
            _alpha = 0f;
            if (_cg != null) _cg.alpha = 0f;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>Odświeża pasek rezerwy. Wołać co klatkę, żeby panel liczył zajęcie na bieżąco.</summary>
        public void Tick()
        {
            // Skips hidden or unbuilt HUDs, so calling this every frame is cheap.
            if (_root == null || !_root.activeSelf) return;
            RefreshReserveStrip();
        }

        private void RefreshReserveStrip()
        {
            if (_reserveText == null) return;
            Player p = Player.m_localPlayer;
            if (p == null) { _reserveText.text = ""; return; }
            long id = p.GetPlayerID();
            float reserved = DanceMinion.ReservedFor(id);
            int count = DanceMinion.CountFor(id);
            // In SummonsY mode the strip shows upkeep burden instead of reserved eitr.
            if (MagiaRuniczna.MagiaEnergyLabels.SummonsY)
            {
                _reserveText.text = SummonsBurdenLine(count);
                return;
            }
            if (count <= 0 || reserved <= 0f)
            {
                _reserveText.text = "";
                return;
            }
            // Example: max eitr 80 with 40 reserved shows "40 / najwyżej 120".
            float pool = p.GetMaxEitr() + reserved;
            _reserveText.text =
                $"<color=#C9A227>Eitr zajęte:</color> <b>{reserved:0}</b> / najwyżej {pool:0} " +
                $"<color=#888888>({count} przywołań)</color>";
        }

        private static string SummonsBurdenLine(int count)
        {
            float ypsUpkeep = MagiaEnergyLabels.SummonsYps;
            // Returns empty when there are no summons or the upkeep is 0.001 or less; the count is
            // shown but does not scale the upkeep.
            if (count <= 0 || ypsUpkeep <= 0.001f) return "";
            return "<color=#C9A227>Obciążenie</color> <b>" + MagiaYLabelRules.Yps(ypsUpkeep) +
                   "</b> <color=#888888>(" + count + " przywołań, stale z przepływu)</color>";
        }

        // -------- treści --------

        /// <summary>Linia wybranego typu: w trybie celu koszt w Y, poza nim rezerwa eitru
        /// (dla Ulva koszt i czas trwania).</summary>
        private static string SelectedLine(SummonKind kind, float reserve, int level)
        {
            // In target mode the line shows Y cost: base (120 for Ulv, otherwise the level's base)
            // plus the level's charge cost, as the full price.
            if (MagiaCastFlow.HagalazHoldOn)
            {
                // Koszt wybranego typu = stawka startowa + pełne naładowanie.
                float baseCost = UlvRules.Is(kind) ? 120f : RuneOfDanceMacabrePlugin.EitrBaseFor(level);
                float full = baseCost + RuneOfDanceMacabrePlugin.EitrChargeFor(level);
                return $"<color=#C9A227>◆</color> <b>{SummonTypes.DisplayName(kind)}</b> " +
                       $"<color=#B8FF7A>podstawa {baseCost:0} Y · pełne {full:0} Y</color>";
            }
            // Outside target mode, non-Ulv kinds show the reserve passed in by the caller, while
            // Ulv shows a fixed 120 eitr and 60 s.
            if (!UlvRules.Is(kind))
                return $"<color=#C9A227>◆</color> <b>{SummonTypes.DisplayName(kind)}</b> " +
                       $"<color=#B8FF7A>rezerwa −{reserve:0}</color>";
            return $"<color=#C9A227>◆</color> <b>Ulv</b> " +
                   $"<color=#B8FF7A>koszt {120f:0} eitru · {60f:0} s</color>";
        }

        private void RebuildTexts(SummonKind selected, float reserve, int level)
        {
            _selectedText.text = MagiaRuniczna.MagiaEnergyLabels.E(SelectedLine(selected, reserve, level));

            // Lista typów; niedostępne przyciemnione, wybrany ze strzałką. W trybie celu koszt bazowy w Y,
            // poza nim rezerwa.
            var sb = new StringBuilder();
            // Lists every SummonKind in enum order.
            foreach (SummonKind k in System.Enum.GetValues(typeof(SummonKind)))
            {
                bool unlocked = SummonTypes.Unlocked(k, level);
                // Ulv always shows 120. In target mode every other kind shows the same level base
                // cost, otherwise its own reserve.
                float shown = UlvRules.Is(k) ? 120f
                            : MagiaCastFlow.HagalazHoldOn ? RuneOfDanceMacabrePlugin.EitrBaseFor(level)
                            : SummonTypes.Reserve(k);
                string line = SummonTypes.DisplayName(k);
                string unit = MagiaCastFlow.HagalazHoldOn ? " Y" : "";
                bool isSel = k == selected;
                // Locked kinds are greyed and tagged, the selected unlocked kind gets an arrow,
                // and the rest are plain.
                if (!unlocked)
                    sb.AppendLine($"<color=#666666> {line} {shown:0}{unit} <i>niedostępne</i></color>");
                else if (isSel)
                    sb.AppendLine($"<color=#FFE08A><b>▶ {line}</b> {shown:0}{unit}</color>");
                else
                    sb.AppendLine($"<color=#D8CCB4> {line} {shown:0}{unit}</color>");
            }
            sb.Append("<color=#777777><size=70%>kółko myszy – wybór typu</size></color>");
            _wheelText.text = sb.ToString().TrimEnd();
        }

        private void ApplyFont()
        {
            if (_fontSet || _selectedText == null) return;
            MagiaTmpFont.Apply(_selectedText, _wheelText, _reserveText);
            // Marks success only once a font is actually set, so later calls retry until then.
            if (_selectedText.font != null) _fontSet = true;
        }

        // -------- budowanie UI --------

        private void Ensure()
        {
            if (_root != null) return;
            // Returning with _root still null makes the next call attempt the build again.
            if (!MagiaTmpFont.Ready) return; // font jeszcze niegotowy — zbudujemy przy następnej próbie
            _root = new GameObject("DanceMacabre_SummonHud");
            // Keeps the HUD alive across scene loads; it is never destroyed here except when label
            // creation fails.
            Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55; // nad paskiem zdrowia/eitru
            MagiaHudGate.RegisterOverlay(canvas);

            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scaling follows screen height only; at 1440p the scale is 1440/1080 ≈ 1.33.
            scaler.matchWidthOrHeight = 1f;

            // Grupa pod środkiem ekranu (kotwica: środek ekranu).
            var group = new GameObject("Group", typeof(RectTransform));
            group.transform.SetParent(_root.transform, false);
            var gr = (RectTransform)group.transform;
            gr.anchorMax = gr.anchorMin = new Vector2(0.5f, 0.5f);
            gr.pivot = new Vector2(0.5f, 0.5f);
            gr.sizeDelta = new Vector2(460f, 220f);
            // Sits 185 reference pixels below the screen centre.
            gr.anchoredPosition = new Vector2(0f, -185f);
            _cg = group.AddComponent<CanvasGroup>();
            // The group neither blocks raycasts nor takes input, so the overlay does not intercept
            // clicks.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;

            _selectedText = MakeLabel(group.transform, "Selected", new Vector2(0f, 70f), new Vector2(440f, 32f), 18f);
            _wheelText = MakeLabel(group.transform, "Wheel", new Vector2(0f, -10f), new Vector2(440f, 130f), 14f);
            // Rezerwa zawsze osobno u dołu.
            _reserveText = MakeLabel(group.transform, "Reserve", new Vector2(0f, -105f), new Vector2(440f, 28f), 11f);
            // If any label failed, everything is torn down and reset so a later Ensure starts from
            // scratch.
            if (_selectedText == null || _wheelText == null || _reserveText == null)
            {
                Object.Destroy(_root);
                _root = null;
                _selectedText = _wheelText = null;
                _reserveText = null;
                return;
            }
            _wheelText.alignment = TextAlignmentOptions.Top;
            // Starts hidden; Show or ShowReserveOnly activate it.
            _root.SetActive(false);
        }

        private static TextMeshProUGUI MakeLabel(Transform parent, string name, Vector2 pos, Vector2 size, float fontSize)
            => MagiaRuniczna.MagiaTmpFont.CreateLabel(parent, name, pos, size, fontSize,
                TextAlignmentOptions.Center);

        private TextMeshProUGUI _selectedText;
        private TextMeshProUGUI _wheelText;
        private TextMeshProUGUI _reserveText;
        private CanvasGroup _cg;
        private GameObject _root;
        private SummonKind _lastKind = (SummonKind)(-1); // wymusza pierwszą przebudowę
        /// <summary>
        /// Like _lastKind, these start at −1 so the first Show always rebuilds.
        /// </summary>
        private int _lastLevel = -1;
        private int _revision = -1;
        private bool _fontSet;
        /// <summary>
        /// Starts at 0, so the first Show fades in from fully transparent.
        /// </summary>
        private float _alpha;
    }
}
