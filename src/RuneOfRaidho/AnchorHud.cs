/*
 * Builds and drives a screen-space overlay that lists the held rune's anchors, or its return
 * destinations, with distances to the player and the current selection highlighted. The first Show
 * or ShowDests call builds the canvas through Ensure, but only once the shared TMP font is ready.
 * Every later call rewrites both text labels and moves the shared fade value one step toward
 * visible. Hide moves the same value toward zero and deactivates the root once it is near zero.
 * Fading advances only while the methods keep being called, so callers are expected to call one of
 * them every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;
using UnityEngine.UI;

namespace RuneOfRaidho
{
    internal class AnchorHud
    {
        /// <summary>
        /// Null until Ensure succeeds; each public method checks it first.
        /// </summary>
        private GameObject _root;
        private RectTransform _groupRt;
        /// <summary>
        /// Vertical offset from screen centre in reference units of the 1080-high canvas, so the
        /// panel sits 185 units below centre.
        /// </summary>
        private const float HudY = -185f;
        private TMPro.TextMeshProUGUI _selectedText;
        private TMPro.TextMeshProUGUI _wheelText;
        private CanvasGroup _cg;
        /// <summary>
        /// Set once a font has really been assigned, so ApplyFont stops retrying.
        /// </summary>
        private bool _fontSet;
        /// <summary>
        /// Fade level shared by Show, ShowDests and Hide; MoveTowards keeps it between 0 and 1.
        /// </summary>
        private float _alpha;

        /// <summary>
        /// Overlay kotwic trzymanej runy: indeks i dystans zaznaczonej kotwicy
        /// oraz lista wszystkich. Przy mniej niż dwóch kotwicach overlay się chowa.
        /// </summary>
        public void Show(List<RaidhoAnchor> mine, int selectedIdx,
                         Vector3 playerPos, bool hoveringAnchor = false)
        {
            // Ensure can leave _root null until the font is ready, so early calls do nothing.
            Ensure();
            if (_root == null) { return; }
            // A single anchor leaves nothing to choose between, so the overlay fades out through
            // Hide.
            if (mine == null || mine.Count < 2) { Hide(); return; }
            _root.SetActive(true);

            if (_groupRt != null)
            {
                _groupRt.anchoredPosition = new Vector2(0f, AnchorHud.HudY);
            }
            Rebuild(mine, selectedIdx, playerPos, hoveringAnchor);
            _lastIdx = selectedIdx;
            _lastCount = mine.Count;
            _lastHover = hoveringAnchor;

            // Lagodny fade-in.
            _alpha = Mathf.MoveTowards(_alpha, 1f,
                                        Time.unscaledDeltaTime * 6f);
            // _cg is non-null here because Ensure either creates both it and _root or destroys
            // _root.
            _cg.alpha = _alpha;
            // Retried on every call until a font sticks.
            ApplyFont();
        }

        /// <summary>Overlay celów powrotu (własne i cudze kotwice);
        /// wystarczy jeden cel.</summary>
        public void ShowDests(List<RaidhoAnchorDest> mine, int selectedIdx,
                              Vector3 playerPos, bool hoveringAnchor = false)
        {
            Ensure();
            if (_root == null) { return; }
            // Unlike Show, one destination is enough because a single return target still has a
            // meaning.
            if (mine == null || mine.Count < 1) { Hide(); return; }
            _root.SetActive(true);
            if (_groupRt != null)
            {
                _groupRt.anchoredPosition = new Vector2(0f, AnchorHud.HudY);
            }
            RebuildDests(mine, selectedIdx, playerPos, hoveringAnchor);
            _lastIdx = selectedIdx;
            _lastCount = mine.Count;
            _lastHover = hoveringAnchor;
            _alpha = Mathf.MoveTowards(_alpha, 1f,
                                        Time.unscaledDeltaTime * 6f);
            _cg.alpha = _alpha;
            ApplyFont();
        }

        public void Hide()
        {
            if (_root == null) { return; }
            // Fade-out at 8 per second is faster than fade-in, taking about 0.125 s from fully
            // visible.
            _alpha = Mathf.MoveTowards(_alpha, 0f,
                                        Time.unscaledDeltaTime * 8f);
            if (_cg != null) { _cg.alpha = _alpha; }
            // Deactivation waits until the fade is nearly finished so that the fade-out stays
            // visible.
            if (_alpha <= 0.01f && _root.activeSelf) { _root.SetActive(false); }
            _lastIdx = -1;
        }

        public void Tick()
        {
        }

        /// <summary>HUD w pełni widoczny.</summary>
        internal bool Shown => _root != null && _root.activeSelf && _alpha > 0.5f;

        private int _lastIdx = -1;
        private int _lastCount = -1;
        private bool _lastHover = false;

        /// <summary>
        /// Przebudowuje tekst overlayu: tytuł z indeksem i dystansem zaznaczonej
        /// kotwicy, pod spodem lista kotwic w kolejności — zaznaczona podświetlona,
        /// reszta jasnoszara.
        /// </summary>
        private void Rebuild(List<RaidhoAnchor> mine, int selectedIdx,
                             Vector3 playerPos, bool hoveringAnchor)
        {
            // An out-of-range index falls back to the first anchor; the corrected index also
            // drives the list highlight, so the title and the highlighted row always match.
            if (selectedIdx < 0 || selectedIdx >= mine.Count)
            {
                selectedIdx = 0;
            }
            RaidhoAnchor selA = mine[selectedIdx];
            // The format string "0" rounds to whole metres, for example 12.6 becomes "13 m".
            float dist = Vector3.Distance(playerPos, selA.GroundCenter);
            // While an anchor is hovered the title is blanked but the list is still rebuilt.
            if (hoveringAnchor)
            {
                _selectedText.text =
                    "";
            }
            else
            {
                // Indices are shown 1-based, so selectedIdx 2 of 5 anchors reads "3/5".
                _selectedText.text =
                    "<color=#E8A84A>◆</color>  <b>Kotwica "
                    + (selectedIdx + 1) + "/" + mine.Count
                    + "</b> <color=#B8FF7A>" + dist.ToString("0") + " m</color>";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < mine.Count; i++)
            {
                float d = Vector3.Distance(playerPos, mine[i].GroundCenter);
                string line = "Kotwica "
                              + (i + 1) + " · " + d.ToString("0") + " m";
                if (i == selectedIdx)
                {
                    sb.AppendLine("<color=#FFE08A><b>▶ " + line + "</b></color>");
                }
                else
                {
                    sb.AppendLine("<color=#D8CCB4> " + line + "</color>");
                }
            }
            // The key hint is the last line; its reset key name comes from RuneCaster at each
            // rebuild.
            sb.Append("<color=#777777><size=70%>[E] powrót · kółko – wybór · ["
                      + RuneCaster.ResetKeyLabel()
                      + "] Reset — wyczyść wszystkie</size></color>");
            _wheelText.text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Widok celów powrotu: jedna linia per cel z indeksem, właścicielem
        /// i dystansem; cele bez żywej kotwicy oznaczone jako „mapa".
        /// </summary>
        private void RebuildDests(List<RaidhoAnchorDest> mine, int selectedIdx,
                                  Vector3 playerPos, bool hoveringAnchor)
        {
            if (selectedIdx < 0 || selectedIdx >= mine.Count)
            {
                selectedIdx = 0;
            }
            RaidhoAnchorDest selA = mine[selectedIdx];
            float dist = Vector3.Distance(playerPos, selA.Ground);
            if (hoveringAnchor)
            {
                _selectedText.text = "";
            }
            else
            {
                // Stays 0 when there is no local player or the lookup throws, and 0 turns off the
                // "Ty" (own) match.
                long localPid = 0L;
                try
                {
                    if (Player.m_localPlayer != null)
                    {
                        localPid = Player.m_localPlayer.GetPlayerID();
                    }
                }
                catch (Exception ex) { MagiaLog.Site("AnchorHud.RebuildDests#1", ex); }
                // The owner label shows "Ty" for the local player's anchors, otherwise the stored
                // name, or "?" when that name is empty.
                string selOwner = (localPid != 0L && selA.OwnerPid == localPid)
                    ? "Ty"
                    : (string.IsNullOrEmpty(selA.OwnerName) ? "?" : selA.OwnerName);
                // A single destination gets a title without an index.
                if (mine.Count == 1)
                {
                    _selectedText.text =
                        "<color=#E8A84A>◆</color>  <b>Cel powrotu · "
                        + selOwner
                        + "</b> <color=#B8FF7A>" + dist.ToString("0") + " m</color>";
                }
                else
                {
                    _selectedText.text =
                        "<color=#E8A84A>◆</color>  <b>Kotwica "
                        + (selectedIdx + 1) + "/" + mine.Count
                        + " · " + selOwner + "</b> <color=#B8FF7A>"
                        + dist.ToString("0") + " m</color>";
                }
            }

            // Looked up again so the list still has an owner id when the title branch was skipped
            // while hovering.
            long localPid2 = 0L;
            try
            {
                if (Player.m_localPlayer != null)
                {
                    localPid2 = Player.m_localPlayer.GetPlayerID();
                }
            }
            catch (Exception ex) { MagiaLog.Site("AnchorHud.RebuildDests#2", ex); }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < mine.Count; i++)
            {
                float d = Vector3.Distance(playerPos, mine[i].Ground);
                // A destination without a live anchor object is listed with the " · mapa" suffix.
                bool onMapOnly = mine[i].Live == null;
                string suffix = onMapOnly ? " · mapa" : "";
                string owner = (localPid2 != 0L && mine[i].OwnerPid == localPid2)
                    ? "Ty"
                    : (string.IsNullOrEmpty(mine[i].OwnerName) ? "?" : mine[i].OwnerName);
                string line = mine.Count == 1
                    ? ("Cel · " + owner + " · " + d.ToString("0") + " m" + suffix)
                    : ("Kotwica " + (i + 1)
                        + " · " + owner + " · " + d.ToString("0") + " m" + suffix);
                if (i == selectedIdx)
                {
                    sb.AppendLine("<color=#FFE08A><b>▶ " + line + "</b></color>");
                }
                else
                {
                    sb.AppendLine("<color=#D8CCB4> " + line + "</color>");
                }
            }
            // Dopisek, gdy na liście są także cudze kotwice.
            bool anyPeerListed = false;
            // Finds any destination owned by someone else; when the local id is 0 this never
            // matches, so the note is left out.
            for (int pi = 0; pi < mine.Count; pi++)
            {
                if (localPid2 != 0L && mine[pi].OwnerPid != localPid2)
                {
                    anyPeerListed = true;
                    break;
                }
            }
            string includeNote = anyPeerListed ? " · także cudze" : "";
            // The wheel-selection hint only appears when there are at least two targets to cycle
            // through.
            if (mine.Count >= 2)
            {
                sb.Append("<color=#777777><size=70%>[E] powrót (bez limitu)" + includeNote
                          + " · kółko – wybór · ["
                      + RuneCaster.ResetKeyLabel()
                      + "] Reset (tylko Twoje)</size></color>");
            }
            else
            {
                sb.Append("<color=#777777><size=70%>[E] powrót do tej kotwicy (bez limitu)"
                          + includeNote
                          + " · ["
                      + RuneCaster.ResetKeyLabel()
                      + "] Reset (tylko Twoje)</size></color>");
            }
            _wheelText.text = sb.ToString().TrimEnd();
        }

        private void ApplyFont()
        {
            // The early return makes font application a one-time step once it has succeeded.
            if (_fontSet || _selectedText == null) { return; }
            MagiaTmpFont.Apply(_selectedText, _wheelText);
            // When MagiaTmpFont.Apply leaves the font null, _fontSet stays false and the next Show
            // or ShowDests call tries again.
            if (_selectedText.font != null) { _fontSet = true; }
        }

        private void Ensure()
        {
            // Builds the canvas once; after a successful build later calls return at once.
            if (_root != null) { return; }
            // Waits for the shared font, since the labels are created through MagiaTmpFont.
            if (!MagiaTmpFont.Ready) { return; }

            _root = new GameObject("Raidho_AnchorHud");
            // Kept across scene loads, so the overlay is built only once.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas c = _root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 55;
            MagiaHudGate.RegisterOverlay(c);

            CanvasScaler cs = _root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows screen height alone, so on a 2160-pixel-high screen the -185 offset
            // becomes -370 pixels.
            cs.matchWidthOrHeight = 1f;

            // Jeden panel tekstowy: tytuł i lista kotwic.
            GameObject group = new GameObject("Group",
                                              typeof(RectTransform));
            group.transform.SetParent(_root.transform, false);
            _groupRt = (RectTransform)group.transform;
            _groupRt.anchorMin = new Vector2(0.5f, 0.5f);
            _groupRt.anchorMax = new Vector2(0.5f, 0.5f);
            _groupRt.pivot = new Vector2(0.5f, 0.5f);
            _groupRt.sizeDelta = new Vector2(420f, 180f);
            _groupRt.anchoredPosition = new Vector2(0f, AnchorHud.HudY);
            _cg = group.AddComponent<CanvasGroup>();
            // The panel neither blocks raycasts nor takes interaction, so clicks pass through it.
            _cg.blocksRaycasts = false;
            _cg.interactable = false;

            // Within the 420x180 group the title sits 52 units above centre and the list 24 below.
            _selectedText = MagiaTmpFont.CreateLabel(group.transform, "Selected",
                new Vector2(0f, 52f), new Vector2(400f, 32f), 18f,
                TMPro.TextAlignmentOptions.Center);
            _wheelText = MagiaTmpFont.CreateLabel(group.transform, "Wheel",
                new Vector2(0f, -24f), new Vector2(400f, 120f), 18f,
                TMPro.TextAlignmentOptions.Center);
            // If either label fails to be created the root is torn down and nulled, so the next
            // Ensure starts over.
            if (_selectedText == null || _wheelText == null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }
            // Top alignment makes the list grow downward from a fixed top edge whatever its
            // length.
            _wheelText.alignment = TMPro.TextAlignmentOptions.Top;
            // Starts hidden; Show or ShowDests turns it on.
            _root.SetActive(false);
        }
    }
}
