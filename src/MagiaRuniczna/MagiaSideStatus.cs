/*
 * Keeps status lines keyed by id and draws them at the right edge of the screen. Set, Pulse and
 * Clear change the shared dictionary. Tick runs at most once per frame, drops lines not refreshed
 * within StaleSec and copies up to MaxLines into the shown list. Draw paints only that list. The
 * drawing host is created the first time Tick has something to show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Boczna lista stanów (wiązania przepływu, sojusznicy Ehwaz): wiersz z kluczem przy prawej
    /// krawędzi ekranu. Znacznik wiersza (tag) odróżnia zmianę treści od samego odliczania –
    /// nowy znacznik i Pulse rozjaśniają wiersz na chwilę. Wiersz nieodświeżany przez 3 s znika.
    /// </summary>
    internal static class MagiaSideStatus
    {
        /// <summary>
        /// Touch is the time of the last Set or Pulse and decides staleness, PulseAt is when the
        /// brightening starts, and Order is a creation rank that keeps the display order stable.
        /// </summary>
        private sealed class Entry { internal string Text, Tag; internal float Touch, PulseAt = -10f; internal int Order; }

        internal const float StaleSec = 3f, PulseSec = 0.6f;
        internal const int MaxLines = 8;
        private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static readonly List<Entry> s_shown = new List<Entry>();
        private static readonly List<string> s_stale = new List<string>();
        /// <summary>
        /// s_tickFrame holds the frame of the last Tick, so later calls in the same frame return at
        /// once.
        /// </summary>
        private static int s_order, s_tickFrame = -1;
        private static GameObject s_host;
        private static GUIStyle s_style;

        internal static void Set(string id, string text, string tag)
        {
            if (string.IsNullOrEmpty(id)) return;
            // An empty text removes the line, so a caller can hide a status by passing an empty
            // string.
            if (string.IsNullOrEmpty(text)) { Clear(id); return; }
            Entry e;
            // A new id takes the next rank and starts bright. An existing id pulses only when its
            // tag changes, so a countdown that rewrites its text under the same tag does not
            // flash.
            if (!s_entries.TryGetValue(id, out e)) { s_entries[id] = e = new Entry { Order = s_order++, PulseAt = Time.unscaledTime }; }
            else if (!string.Equals(e.Tag, tag, StringComparison.Ordinal)) e.PulseAt = Time.unscaledTime;
            e.Text = MagiaEnergyLabels.E(text);
            e.Tag = tag;
            e.Touch = Time.unscaledTime;
        }

        /// <summary>Brightens a line for a moment (e.g. a bindrune fired again); unknown ids are ignored.</summary>
        internal static void Pulse(string id)
        {
            Entry e;
            if (!string.IsNullOrEmpty(id) && s_entries.TryGetValue(id, out e)) { e.PulseAt = Time.unscaledTime; e.Touch = Time.unscaledTime; }
        }

        internal static void Clear(string id) { if (!string.IsNullOrEmpty(id)) s_entries.Remove(id); }

        internal static void ClearAll() { s_entries.Clear(); s_shown.Clear(); }

        internal static bool Has(string id) { return !string.IsNullOrEmpty(id) && s_entries.ContainsKey(id); }

        internal static void Tick()
        {
            int frame = Time.frameCount;
            if (frame == s_tickFrame) return;
            s_tickFrame = frame;
            try
            {
                float now = Time.unscaledTime;
                s_stale.Clear();
                // Stale keys are collected first and removed afterwards, because the dictionary
                // cannot be changed while it is being enumerated.
                foreach (var kv in s_entries) if (now - kv.Value.Touch > StaleSec) s_stale.Add(kv.Key);
                foreach (string k in s_stale) s_entries.Remove(k);
                s_shown.Clear();
                s_shown.AddRange(s_entries.Values);
                // Oldest first, so lines do not jump while others come and go.
                s_shown.Sort((a, b) => a.Order.CompareTo(b.Order));
                // Past MaxLines the newest lines, those with the highest rank, are cut from the
                // shown list only; they stay in the dictionary and appear once older lines go.
                if (s_shown.Count > MaxLines) s_shown.RemoveRange(MaxLines, s_shown.Count - MaxLines);
                if (s_shown.Count > 0) EnsureHost();
            }
            catch (Exception e) { MagiaLog.Site("SideStatus.Tick", e); }
        }

        private static void EnsureHost()
        {
            if (s_host != null) return;
            s_host = new GameObject("MR_BocznyStatus");
            if (MagiaRunicznaPlugin.Instance != null) s_host.transform.SetParent(MagiaRunicznaPlugin.Instance.transform, false);
            else UnityEngine.Object.DontDestroyOnLoad(s_host);
            MagiaGuiGate.Attach(s_host, "StatusBoczny", () => s_shown.Count > 0 && Player.m_localPlayer != null, Draw);
        }

        private static void Draw()
        {
            if (s_style == null) s_style = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleRight };
            float sc = MagiaKeyBarRules.BarScale(Screen.height);
            s_style.fontSize = Mathf.RoundToInt(14f * sc);
            // Sizes follow the bar scale. Lines stack downward from 42% of the screen height,
            // right-aligned in a box that ends 16 scaled pixels from the right edge.
            float h = 20f * sc, w = 460f * sc, x = Screen.width - w - 16f * sc, y = Screen.height * 0.42f;
            Color old = GUI.color;
            float now = Time.unscaledTime;
            for (int i = 0; i < s_shown.Count; i++)
            {
                // Alpha fades from 1.0 to 0.85 over PulseSec: right after a pulse p = 1 and alpha
                // is 1.0, after 0.3 s p = 0.5 and alpha is 0.925, and from 0.6 s on it stays at
                // 0.85.
                float p = Mathf.Clamp01(1f - (now - s_shown[i].PulseAt) / PulseSec);
                GUI.color = new Color(1f, 1f, 1f, 0.85f + 0.15f * p);
                GUI.Label(new Rect(x, y + i * h, w, h), MagiaLang.Tr(s_shown[i].Text), s_style);
            }
            GUI.color = old;
        }
    }
}
