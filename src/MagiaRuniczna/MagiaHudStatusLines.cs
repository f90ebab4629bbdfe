/*
 * Shows up to two single-line text statuses at the bottom centre of the screen. Callers must
 * repeat a keyed Set at least every 0.3 s of unscaled time, or the entry expires. Set stores plain
 * text with a sort order and a touch time, then lazily builds the overlay canvas and labels once
 * the TMP font is ready. A Ticker on that canvas runs each LateUpdate: it drops stale entries,
 * sorts the rest by Order and writes the first two into the labels. It hides the labels while the
 * user has hidden the HUD.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

/// <summary>Single-line statuses bottom-centre, 1920×1080 ReferenceResolution.</summary>
internal static class MagiaHudStatusLines
{
    /// <summary>
    /// One live status. Touch is the unscaled time of its last Set, and Order ranks it for display,
    /// lowest first.
    /// </summary>
    private sealed class Entry
    {
        public string Text;
        public float Touch;
        public int Order;
    }

    private static readonly Dictionary<string, Entry> s_entries = new();
    /// <summary>
    /// Scratch list rebuilt by Ticker every frame; only its first s_lines.Length entries reach the
    /// screen.
    /// </summary>
    private static readonly List<Entry> s_sorted = new(4);
    private static readonly TextMeshProUGUI[] s_lines = new TextMeshProUGUI[2];
    private static GameObject s_root;

    /// <summary>
    /// Counts frames in which at least one status was live; nothing here resets it.
    /// </summary>
    internal static int Draws;

    /// <summary>
    /// A null or empty text removes the key instead, so a status can be cleared through the same
    /// call. Setting an existing key overwrites that entry in place.
    /// </summary>
    internal static void Set(string key, string text, int order)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (string.IsNullOrEmpty(text)) { Clear(key); return; }
        if (!s_entries.TryGetValue(key, out var entry))
        {
            entry = new Entry();
            s_entries[key] = entry;
        }
        entry.Text = GamePanelSkin.Plain(text);
        entry.Touch = Time.unscaledTime;
        entry.Order = order;
        // Ensure does nothing once the root exists or while the font is not ready, so a status set
        // before the font loads appears only after a later Set.
        Ensure();
    }

    internal static void Clear(string key)
    {
        if (key != null) s_entries.Remove(key);
    }

    internal static bool Has(string key)
    {
        // Uses the same 0.3 s window as the Ticker, so it can return false for an entry that has
        // not been pruned yet.
        return key != null && s_entries.TryGetValue(key, out var e) && Time.unscaledTime - e.Touch <= 0.3f;
    }

    private sealed class Ticker : MonoBehaviour
    {
        private static readonly List<string> s_dead = new(4);

        /// <summary>
        /// Removal is deferred through s_dead because a Dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private void LateUpdate()
        {
            float now = Time.unscaledTime;
            s_dead.Clear();
            s_sorted.Clear();
            foreach (var kvp in s_entries)
            {
                if (now - kvp.Value.Touch > 0.3f) s_dead.Add(kvp.Key);
                else s_sorted.Add(kvp.Value);
            }
            foreach (string k in s_dead) s_entries.Remove(k);
            // List.Sort gives no fixed order to entries with equal Order values.
            s_sorted.Sort((a, b) => a.Order.CompareTo(b.Order));

            bool userHidden = Hud.instance != null && Hud.IsUserHidden();
            for (int i = 0; i < s_lines.Length; i++)
            {
                var label = s_lines[i];
                if (label == null) continue;
                bool show = !userHidden && i < s_sorted.Count;
                if (show)
                {
                    string s = MagiaLangHooks.Show(s_sorted[i].Text, MagiaLangHooks.FlowWords);
                    // Text and active state are written only when they change, which avoids
                    // rebuilding the TMP mesh every frame.
                    if (label.text != s) label.text = s;
                }
                if (label.gameObject.activeSelf != show) label.gameObject.SetActive(show);
            }
            if (s_sorted.Count > 0) Draws++;
        }
    }

    private static void Ensure()
    {
        if (s_root != null || !MagiaTmpFont.Ready) return;
        s_root = new GameObject("Magia_StatusLines");
        Object.DontDestroyOnLoad(s_root);
        var canvas = s_root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 45;
        MagiaHudGate.RegisterOverlay(canvas);
        var scaler = s_root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A match value of 1 scales by height alone. At 2560×1440 the factor is 1440/1080 ≈ 1.33,
        // whatever the width.
        scaler.matchWidthOrHeight = 1f;
        for (int i = 0; i < s_lines.Length; i++)
        {
            var go = new GameObject("Linia" + i, typeof(RectTransform));
            go.transform.SetParent(s_root.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(980f, 26f);
            rt.anchoredPosition = new Vector2(0f, AltarHudRules.LineY(i));
            var tmp = MagiaTmpFont.Add(go);
            // If the text component cannot be added, the slot stays null and the Ticker skips it.
            if (tmp == null) continue;
            MagiaTmpFont.Contrast(tmp);
            tmp.enableAutoSizing = false;
            tmp.fontSize = 18f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            // Rich text is off, so any markup left after Plain is shown literally.
            tmp.richText = false;
            tmp.color = new Color(1f, .93f, .72f, 1f);
            tmp.text = "";
            go.SetActive(false);
            s_lines[i] = tmp;
        }
        s_root.AddComponent<Ticker>();
    }
}
