using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Niski wiersz statusu (Odyn, Uruz, znak Ansuz): linie z kluczem źródła nad paskiem klawiszy,
    /// najwyższy priorytet na górze, najwyżej trzy naraz. Źródło odświeża swój wiersz co klatkę;
    /// zwykły wiersz nieodświeżany przez 0,5 s znika, przypięty (pin) trwa do Clear.
    /// </summary>
    internal static class MagiaLowStatusHud
    {
        private sealed class Entry { internal string Text; internal float Priority; internal bool Pin; internal float Touch; }

        internal const int MaxLines = 3;
        internal const float StaleSec = 0.5f;
        private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static readonly List<KeyValuePair<string, Entry>> s_shown = new List<KeyValuePair<string, Entry>>();
        private static readonly List<string> s_stale = new List<string>();
        private static GameObject s_host;
        private static GUIStyle s_style;
        private static int s_tickFrame = -1;

        /// <summary>
        /// The rune-form bar sits where the full line would go, so callers shorten their line
        /// while the local player is in a form.
        /// </summary>
        internal static bool FormBarVisible
        {
            get { try { return MagiaFormLock.InForm; } catch (Exception e) { MagiaLog.Site("LowStatusHud.Form", e); return false; } }
        }

        internal static void Set(string id, string text, float priority, bool pin)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (string.IsNullOrEmpty(text)) { Clear(id); return; }
            Entry e;
            if (!s_entries.TryGetValue(id, out e)) s_entries[id] = e = new Entry();
            e.Text = MagiaEnergyLabels.E(text);
            e.Priority = priority;
            e.Pin = pin;
            e.Touch = Time.unscaledTime;
            s_tickFrame = -1;
        }

        internal static void Clear(string id)
        {
            if (!string.IsNullOrEmpty(id) && s_entries.Remove(id)) s_tickFrame = -1;
        }

        internal static void ClearAll()
        {
            s_entries.Clear();
            s_shown.Clear();
            s_tickFrame = -1;
        }

        /// <summary>Drops stale lines and picks the shown ones; once per frame however many callers.</summary>
        internal static void Tick()
        {
            int frame = Time.frameCount;
            if (frame == s_tickFrame) return;
            s_tickFrame = frame;
            try
            {
                s_stale.Clear();
                float now = Time.unscaledTime;
                foreach (var kv in s_entries) if (!kv.Value.Pin && now - kv.Value.Touch > StaleSec) s_stale.Add(kv.Key);
                foreach (string k in s_stale) s_entries.Remove(k);
                s_shown.Clear();
                foreach (var kv in s_entries) s_shown.Add(kv);
                // Highest priority first; equal priorities keep a stable order by key.
                s_shown.Sort((a, b) => a.Value.Priority != b.Value.Priority ? b.Value.Priority.CompareTo(a.Value.Priority) : string.CompareOrdinal(a.Key, b.Key));
                if (s_shown.Count > MaxLines) s_shown.RemoveRange(MaxLines, s_shown.Count - MaxLines);
                if (s_shown.Count > 0) EnsureHost();
            }
            catch (Exception e) { MagiaLog.Site("LowStatusHud.Tick", e); }
        }

        internal static int Count { get { return s_entries.Count; } }
        internal static string Line(int i) { return i >= 0 && i < s_shown.Count ? s_shown[i].Value.Text : null; }

        private static void EnsureHost()
        {
            if (s_host != null) return;
            s_host = new GameObject("MR_NiskiStatus");
            if (MagiaRunicznaPlugin.Instance != null) s_host.transform.SetParent(MagiaRunicznaPlugin.Instance.transform, false);
            else UnityEngine.Object.DontDestroyOnLoad(s_host);
            MagiaGuiGate.Attach(s_host, "StatusNiski", () => s_shown.Count > 0 && Player.m_localPlayer != null, Draw);
        }

        private static void Draw()
        {
            if (s_style == null) s_style = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleCenter, fontSize = 15 };
            float sc = MagiaKeyBarRules.BarScale(Screen.height);
            s_style.fontSize = Mathf.RoundToInt(15f * sc);
            float h = 22f * sc, w = Mathf.Min(Screen.width * 0.6f, 900f * sc);
            // Above the key bar (232 px from the bottom in 1080 scale).
            float y = Screen.height - 232f * sc - 10f * sc - h * s_shown.Count;
            for (int i = 0; i < s_shown.Count; i++)
                GUI.Label(new Rect((Screen.width - w) * 0.5f, y + i * h, w, h), MagiaLang.Tr(s_shown[i].Value.Text), s_style);
        }
    }
}
