/*
 * Collects short rich-text hints keyed by a source id and draws them as up to six centered lines
 * on a screen-space overlay canvas. A hint stays only while its source keeps refreshing it: Tick
 * drops any entry whose last Set is more than 0.25 s of unscaled time old. Tick runs at most once
 * per frame. It purges stale entries and hides the canvas when nothing is left or a blocking game
 * GUI is open. Otherwise it builds the canvas lazily once the TMP font is ready, merges entries
 * with identical text, sorts them by priority, splits off any bond segment, and writes the labels.
 * The panel's vertical offset is bound from the plugin config on first use and moves live when
 * that setting changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public static class MagiaHintHud
    {
        /// <summary>
        /// One hint per source. Touch is the unscaled time of the last Set and drives expiry. A
        /// lower Priority sorts higher and wins when two entries carry the same text.
        /// </summary>
        private struct Entry
        {
            public string Text;
            public float Touch;
            public float Priority;
        }

        // Siatka Canvas 1920×1080, środek = środek ekranu.
        private const int MaxLines = 6;
        private const float LineHeight = 18f;
        /// <summary>
        /// Fallback offset in canvas units at the 1080 reference height, used whenever the config
        /// entry cannot be read or bound yet.
        /// </summary>
        internal const float DefaultOffsetY = -300f;

        private static BepInEx.Configuration.ConfigEntry<float> s_offsetY;

        /// <summary>
        /// Binds lazily, then returns the configured value. With no plugin config yet, or on any
        /// exception, it returns DefaultOffsetY, so callers always get a usable number.
        /// </summary>
        public static float CurrentOffsetY()
        {
            try
            {
                EnsureBind();
                if (s_offsetY != null) return s_offsetY.Value;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHintHud.Offset", ex); }
            return DefaultOffsetY;
        }

        private static void EnsureBind()
        {
            // The entry is bound only once. While the plugin instance or its Config is null, the
            // method returns without binding, and a later call retries.
            if (s_offsetY != null) return;
            try
            {
                BepInEx.Configuration.ConfigFile config = MagiaRunicznaPlugin.Instance != null ? MagiaRunicznaPlugin.Instance.Config : null;
                if (config == null) return;
                s_offsetY = config.Bind<float>("HUD", "PodpowiedzRunYV2", DefaultOffsetY,
                    "Położenie pionowe paska podpowiedzi i statusu run (w pikselach od środka ekranu, skala 1080). Domyślnie -300, nad nazwą runy u dołu (0.42.146). Dawniej -96 (pod celownikiem, zasłaniało hover).");
                // The handler is attached only on the one successful bind, so it is never
                // registered twice. It moves an already built panel immediately.
                s_offsetY.SettingChanged += (_, __) => ApplyOffset();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHintHud.Offset", ex); }
        }

        private static void ApplyOffset()
        {
            // Before Ensure has built the canvas there is nothing to move. Ensure reads the
            // current offset itself, so an early setting change is not lost.
            if (s_root == null) return;
            try
            {
                RectTransform panelRt = s_root.transform.Find("Lines") as RectTransform;
                if (panelRt != null)
                    panelRt.anchoredPosition = new Vector2(0f, CurrentOffsetY());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHintHud.Offset", ex); }
        }

        /// <summary>
        /// Ordinal keys, so ids differing only in case are separate hints. Setting an existing id
        /// overwrites its entry and resets its Touch time.
        /// </summary>
        private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static float s_lastPurge = -999f;
        /// <summary>
        /// Frame in which Tick last ran. Set, Clear and ClearAll reset it to -1 so that a change is
        /// redrawn in the same frame, even if Tick already ran.
        /// </summary>
        private static int s_tickFrame = -1;

        /// <summary>
        /// Text passes through MagiaEnergyLabels.E and MagiaHintDedup.Strip first. If nothing
        /// remains, the source's hint is removed instead of stored. The default priority is 100,
        /// and lower values rank higher.
        /// </summary>
        public static void Set(string sourceId, string richText, float priority = 100.0f)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            richText = MagiaEnergyLabels.E(richText);
            richText = MagiaHintDedup.Strip(richText);
            if (string.IsNullOrEmpty(richText))
            {
                Clear(sourceId);
                return;
            }

            s_entries[sourceId] = new Entry
            {
                Text = richText,
                Touch = Time.unscaledTime,
                Priority = priority,
            };
            s_tickFrame = -1;
        }

        public static bool Has(string sourceId) => !string.IsNullOrEmpty(sourceId) && s_entries.ContainsKey(sourceId);

        public static void Clear(string sourceId)
        {
            if (string.IsNullOrEmpty(sourceId)) return;
            s_entries.Remove(sourceId);
            s_tickFrame = -1;
        }

        /// <summary>
        /// Also destroys the canvas, so the next Tick that has hints rebuilds it from nothing
        /// through Ensure.
        /// </summary>
        internal static void ClearAll()
        {
            s_entries.Clear();
            s_tickFrame = -1;
            try { DestroyRoot(); } catch (Exception ex) { MagiaLog.Site("MagiaHintHud.ClearAll", ex); }
        }

        public static void Tick()
        {
            int frame = Time.frameCount;
            if (frame == s_tickFrame) return; // jeden przebieg na klatkę
            s_tickFrame = frame;
            try { TickInner(); }
            catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaHintHud.Tick#1", ex); }
        }

        private static readonly List<string> s_staleKeys = new List<string>(8);

        private static void TickInner()
        {
            // Stale ids are collected first and removed afterwards, because the dictionary cannot
            // change while it is being enumerated. Example: an entry touched at t=10.0 survives a
            // Tick at 10.2 and is dropped by the first Tick after 10.25.
            s_staleKeys.Clear();
            foreach (var kv in s_entries)
                if (Time.unscaledTime - kv.Value.Touch > 0.25f) s_staleKeys.Add(kv.Key);
            for (int i = 0; i < s_staleKeys.Count; i++) s_entries.Remove(s_staleKeys[i]);
            s_lastPurge = Time.unscaledTime;

            if (s_entries.Count == 0)
            {
                if (s_root != null && s_root.activeSelf)
                    s_root.SetActive(false);
                return;
            }

            // Modale/menu pauzowe: hint w tle przykrywa cyfry kompasu i moduły.
            if (HideForGui())
            {
                if (s_root != null && s_root.activeSelf)
                    s_root.SetActive(false);
                return;
            }

            // Ensure leaves s_root null while the TMP font is not ready or the build failed. The
            // hints then wait for a later frame.
            Ensure();
            if (s_root == null) return;
            if (!s_root.activeSelf) s_root.SetActive(true);
            ApplyFont();
            // Nothing is written until every label has a font. ApplyFont retries on each Tick
            // while s_fontOk is false.
            if (!s_fontOk) return;

            // Deduplikacja po tekście - zostaje wpis o niższym priorytecie.
            s_scratch.Clear();
            foreach (var kv in s_entries) s_scratch.Add(kv.Value);
            var ordered = s_ordered;
            ordered.Clear();
            // Example: sources A (priority 100) and B (priority 50) both hold "Fire". The result
            // has a single "Fire" entry carrying priority 50.
            for (int i = 0; i < s_scratch.Count; i++)
            {
                Entry e = s_scratch[i];
                int d = -1;
                for (int j = 0; j < ordered.Count; j++)
                    if (ordered[j].Text == e.Text) { d = j; break; }
                if (d < 0) { ordered.Add(e); continue; }
                if (e.Priority < ordered[d].Priority) ordered[d] = e;
            }

            // Mały insertion sort (< 8).
            for (int i = 1; i < ordered.Count; i++)
            {
                Entry key = ordered[i];
                int j = i - 1;
                // Sorts ascending by priority and breaks ties by ordinal text. The line order
                // therefore stays the same across frames whatever the dictionary's enumeration
                // order. The strict comparison leaves equal keys in place.
                while (j >= 0 && (ordered[j].Priority > key.Priority
                    || (ordered[j].Priority == key.Priority
                        && string.CompareOrdinal(ordered[j].Text, key.Text) > 0)))
                {
                    ordered[j + 1] = ordered[j];
                    j--;
                }

                ordered[j + 1] = key;
            }

            // Segment „Więź” trafia na własny wiersz.
            s_lines.Clear();
            // Stops at MaxLines. When only one slot remains, an entry that splits in two adds its
            // main part and loses the bond part.
            for (int i = 0; i < ordered.Count && s_lines.Count < MaxLines; i++)
            {
                SplitBond(ordered[i].Text, out string main, out string bond);
                s_lines.Add(main);
                if (bond != null && s_lines.Count < MaxLines)
                    s_lines.Add(bond);
            }

            // Every slot is visited. Used slots get text, and slots beyond s_lines are
            // deactivated, so lines left over from an earlier frame disappear.
            for (int i = 0; i < MaxLines; i++)
            {
                TextMeshProUGUI line = s_labels[i];
                if (line == null) continue;
                if (i < s_lines.Count)
                {
                    if (!line.gameObject.activeSelf)
                        line.gameObject.SetActive(true);

                    line.enableAutoSizing = false;
                    // Size and text are compared before being assigned, so unchanged values are
                    // not written again every frame.
                    if (line.fontSize != 14f) line.fontSize = 14f;
                    // Translation through MagiaLang.Tr runs after splitting, once per displayed
                    // line.
                    string text = MagiaLang.Tr(s_lines[i]);
                    if (line.text != text) line.text = text;

                    // Delikatne pulsowanie przezroczystości wiersza.
                    float pulse = 0.92f + 0.08f * Mathf.Sin(Time.unscaledTime * 2.2f + i);
                    if (s_cgs[i] != null) s_cgs[i].alpha = pulse;
                }
                else if (line.gameObject.activeSelf)
                {
                    line.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Reused buffers that avoid allocating lists on every Tick. Their contents are meaningful
        /// only inside TickInner.
        /// </summary>
        private static readonly List<Entry> s_ordered = new List<Entry>(MaxLines);
        private static readonly List<Entry> s_scratch = new List<Entry>(16);
        private static readonly List<string> s_lines = new List<string>(8);

        /// <summary>
        /// Cuts at the first ordinal "Więź". No match, or a match at index 0, leaves the text whole
        /// with bond null. If a color tag is still open at the match, the cut moves back to that
        /// tag. The main part loses trailing spaces, middle dots, no-break spaces and a final
        /// bullet, and gets a closing &lt;/color&gt; when it opens more color tags than it closes.
        /// Example: "Fire · &lt;color=x&gt;Więź 3&lt;/color&gt;" gives "Fire" and
        /// "&lt;color=x&gt;Więź 3&lt;/color&gt;".
        /// </summary>
        internal static void SplitBond(string text, out string main, out string bond)
        {
            main = text;
            bond = null;
            if (string.IsNullOrEmpty(text)) return;
            int i = text.IndexOf("Więź", StringComparison.Ordinal);
            if (i <= 0) return;
            // Tag koloru otwarty przed „Więź” i niezamknięty przed nim: cięcie od początku tagu.
            int cut = i;
            int open = text.LastIndexOf("<color", i, StringComparison.Ordinal);
            if (open >= 0)
            {
                int gt = text.IndexOf('>', open);
                int close = text.IndexOf("</color>", open, StringComparison.Ordinal);
                if (gt >= 0 && gt < i && (close < 0 || close > i))
                    cut = open;
            }
            string m = text.Substring(0, cut).TrimEnd(' ', '·', '\u00A0');
            if (m.EndsWith("•")) m = m.TrimEnd('•', ' ');
            // Same tagi bez tekstu nie tworzą osobnej linii.
            if (System.Text.RegularExpressions.Regex.Replace(m, "<[^>]*>", "").Trim().Length == 0) return;
            int open2 = System.Text.RegularExpressions.Regex.Matches(m, "<color").Count
                      - System.Text.RegularExpressions.Regex.Matches(m, "</color>").Count;
            main = m + (open2 > 0 ? "</color>" : "");
            bond = text.Substring(cut).Trim();
        }

        /// <summary>
        /// The checks stop at the first visible screen: map, inventory, menu, console, text input
        /// or store. An exception also stops the checks, is logged and yields false, so hints stay
        /// visible.
        /// </summary>
        internal static bool HideForGui()
        {
            try
            {
                if (Minimap.IsOpen()) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (StoreGui.IsVisible()) return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaHintHud.HideForGui", ex); }
            return false;
        }

        private static GameObject s_root;
        private static readonly TextMeshProUGUI[] s_labels = new TextMeshProUGUI[MaxLines];
        private static readonly CanvasGroup[] s_cgs = new CanvasGroup[MaxLines];
        /// <summary>
        /// True only when all six labels exist and have a font. It gates every text write in
        /// TickInner.
        /// </summary>
        private static bool s_fontOk;

        /// <summary>
        /// Builds the overlay once. The canvas persists across scene loads, sorts at 520 and scales
        /// to match a height of 1080. A 1600×116 panel hangs from its top edge at the configured
        /// offset, and six rows of 18 units stack downward inside it. If a label cannot be added,
        /// or anything throws, everything built so far is destroyed so that a later call starts
        /// over. The root is left inactive for TickInner to switch on.
        /// </summary>
        private static void Ensure()
        {
            if (s_root != null) return;
            if (!MagiaTmpFont.Ready) return;

            try
            {
                s_root = new GameObject("MagiaHintHud");
                UnityEngine.Object.DontDestroyOnLoad(s_root);
                Canvas canvas = s_root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 520;
                MagiaHudGate.RegisterOverlay(canvas);
                CanvasScaler scaler = s_root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 1f;

                GameObject panel = new GameObject("Lines");
                panel.transform.SetParent(s_root.transform, false);

                RectTransform panelRt = panel.AddComponent<RectTransform>();
                panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
                panelRt.pivot = new Vector2(0.5f, 1f);
                panelRt.anchoredPosition = new Vector2(0f, CurrentOffsetY());
                panelRt.sizeDelta = new Vector2(1600f, 116f);

                for (int i = 0; i < MaxLines; i++)
                {
                    GameObject row = new GameObject("Line" + i);
                    row.transform.SetParent(panel.transform, false);
                    row.SetActive(false);

                    RectTransform rowRt = row.AddComponent<RectTransform>();
                    rowRt.anchorMin = new Vector2(0f, 1f);
                    rowRt.anchorMax = new Vector2(1f, 1f);
                    rowRt.pivot = new Vector2(0.5f, 1f);
                    // Row i's top sits i×18 units below the panel top; for example, row 3 is at
                    // -54.
                    rowRt.anchoredPosition = new Vector2(0f, -i * LineHeight);
                    rowRt.sizeDelta = new Vector2(0f, LineHeight);

                    CanvasGroup cg = row.AddComponent<CanvasGroup>();
                    s_cgs[i] = cg;

                    TextMeshProUGUI text = MagiaTmpFont.Add(row);
                    if (text == null)
                    {
                        DestroyRoot();
                        return;
                    }

                    text.alignment = TextAlignmentOptions.Center;
                    text.enableAutoSizing = false;
                    text.fontSize = 14f;
                    text.richText = true;
                    text.textWrappingMode = TextWrappingModes.NoWrap;
                    text.raycastTarget = false;
                    text.text = string.Empty;
                    s_labels[i] = text;
                }

                s_fontOk = LabelsHaveFont();
                s_root.SetActive(false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaHintHud#L298", ex);
                DestroyRoot();
            }
        }

        private static void DestroyRoot()
        {
            // The caches and s_fontOk are cleared first, so no later Tick reaches components of a
            // destroyed root.
            for (int i = 0; i < MaxLines; i++)
            {
                s_labels[i] = null;
                s_cgs[i] = null;
            }
            s_fontOk = false;
            if (s_root != null)
            {
                try { UnityEngine.Object.Destroy(s_root); } catch (Exception ex) { MagiaLog.Site("MagiaHintHud.DestroyRoot#1", ex); }
                s_root = null;
            }
        }

        private static bool LabelsHaveFont()
        {
            for (int i = 0; i < MaxLines; i++)
            {
                if (s_labels[i] == null) return false;
                if (s_labels[i].font == null) return false;
            }

            return true;
        }

        /// <summary>
        /// Retries the font assignment until LabelsHaveFont passes. It returns quietly while
        /// MagiaTmpFont is not ready, and any exception leaves s_fontOk false.
        /// </summary>
        private static void ApplyFont()
        {
            if (s_fontOk) return;

            try
            {
                if (!MagiaTmpFont.Ready) return;
                TMP_Text[] all = s_labels;
                MagiaTmpFont.Apply(all);
                for (int i = 0; i < s_labels.Length; i++)
                {
                    if (s_labels[i] == null) continue;
                    s_labels[i].enableAutoSizing = false;
                    s_labels[i].fontSize = 14f;
                }

                s_fontOk = LabelsHaveFont();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaHintHud.L277", ex);
                s_fontOk = false;
            }
        }
    }
}
